/*
 * Buffers passed to a mesh-generation callback: vertex, UV and color arrays plus the MeshGenerator
 * that produced them.
 */
using UnityEngine;

namespace Spine.Unity {
public delegate void MeshGeneratorDelegate (MeshGeneratorBuffers buffers);

public struct MeshGeneratorBuffers {
	public int vertexCount;
	public Vector3[] vertexBuffer;
	public Vector2[] uvBuffer;
	public Color32[] colorBuffer;
	public MeshGenerator meshGenerator;
}
}
