/*
 * Holds an audio source reference and particle and time buffers, and defines no methods.
 */
using UnityEngine;

public class PopSound : MonoBehaviour
{
    [SerializeField]
	private AudioSource aS;

	private ParticleSystem m_particleSystem;
	private ParticleSystem.Particle[] particles;
	private float[] times;
}
