/*
 * Plays one looping background track, chosen from the track array by index or at random, through
 * an AudioSource added to its own object. Both Start and play create that source on demand, so
 * play works even before Start. Volume reads and writes go straight to the source.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelviRen
{
    public class Environment : Bou
    {
        public AudioClip[] track = new AudioClip[0];
        protected AudioSource speaker;
        protected int playing = -1;

        public override bool isEnvironment
        {
            get => true;
        }

        public float volume
        {
            get => speaker == null ? 0 : speaker.volume;
            set
            {
                if (speaker != null)
                    speaker.volume = value;
            }
        }

        /// <summary>
        /// An out-of-range pick is replaced by a random track among the first max, or among all of
        /// them when max is not between 1 and the count minus one; with 4 tracks and max 2 the pick
        /// is 0 or 1. Nothing plays while the object is inactive or the array is empty.
        /// </summary>
        public void play(int pick = -1, int max = -1)
        {
            //  play a soundtrack

            if (speaker == null)
            {
                speaker = gameObject.AddComponent<AudioSource>();
                speaker.volume = volume;
                speaker.loop = true;
            }

            if (gameObject.activeSelf && speaker != null && track.Length != 0)
            {
                if (pick < 0 || pick >= track.Length)
                    pick = Random.Range(0, max > 0 && max < track.Length ? max : track.Length);

                speaker.Stop();
                playing = pick;

                speaker.clip = track[pick];
                speaker.Play();
            }
        }

        public void stop()
        {
            if (speaker != null)
                speaker.Stop();
        }

        public bool isPlaying() => speaker.isPlaying;

        public override void Start()
        {
            base.Start();

            if (speaker == null)
            {
                speaker = gameObject.AddComponent<AudioSource>();
                speaker.volume = volume;
                speaker.loop = true;
            }
        }
    }
}
