/*
 * Makes a holdable item play looping audio clips with an optional particle effect. hold turns it
 * off and use turns it on, both through play, which picks a clip different from the previous one
 * when there is more than one. A coroutine waits for the audio to stop before calling
 * afterPlayback.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using System.Runtime.CompilerServices;

namespace BelviRen
{
    public class Instrument : Item
    {
        public ParticleSystem effect;
        public List<AudioClip> clips;
        protected AudioSource sound;
        protected int lastClip = -1;

        [HideInInspector]
        public Action afterPlayback;

        public override BouType type
        {
            get
            {
                return BouType.Instrument;
            }
        }
        
        /// <summary>
        /// sound is taken from this object only when it has more than one child; otherwise it stays
        /// null and play changes only state and the clip pick. The effect starts hidden.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            if (transform.childCount > 1)
            {
                sound = GetComponent<AudioSource>();
            }

            showEffect(false);
        }

        public override void drop(bool applyToHolder = true, bool puff = false, [CallerMemberName] string name = "", [CallerLineNumber] int numb = 0)
        {
            base.drop(applyToHolder, puff);
            showEffect(false);
        }

        /// <summary>
        /// play sets the clip looping, so isPlaying stays true until Stop. play(false) stops this
        /// coroutine before stopping the audio, so afterPlayback runs only when playback ends some
        /// other way.
        /// </summary>
        protected IEnumerator WaitForAudioToComplete()
        {
            // удерживаем выполнение, пока воспроизводится аудио
            yield return new WaitWhile(() => sound.isPlaying);

            if (afterPlayback != null)
                afterPlayback();

            // возобновляем выполнение с момента удержания
            yield return null;
        }

        /// <summary>
        /// Picks the clip index: 0 for a single clip, otherwise random draws until one differs from
        /// lastClip; the first call, with lastClip at -1, draws once. The pick advances lastClip
        /// even for play(false). With state true it starts the clip looping, with the effect,
        /// unless audio is already playing; with false it stops the watcher coroutine, the effect
        /// and the audio.
        /// </summary>
        public void play(bool state = true)
        {
            var pick = lastClip;
            int clip_count = clips.Count;

            if (clip_count < 1)
                return;

            if (clip_count == 1)
            {
                pick = 0;
            }
            else
            {
                while (pick < 0 || lastClip == pick)
                {
                    pick = UnityEngine.Random.Range(0, clips.Count);
                    //  Ugly, but makes sense
                    if (pick == clips.Count)
                        lastClip += 1;
                }
            }

            lastClip = pick;

            this.state = state;

            if (sound != null)
            {
                sound.gameObject.SetActive(true);

                if (state)
                {
                    if (!sound.isPlaying)
                    {
                        showEffect(true);

                        sound.clip = clips[lastClip];
                        sound.loop = true;
                        sound.Play();

                        StartCoroutine("WaitForAudioToComplete");
                    }
                }
                else
                {
                    StopCoroutine("WaitForAudioToComplete");

                    showEffect(false);
                    sound.Stop();
                }
            }

        }

        /// <summary>
        /// Picking the instrument up turns it off: the effect is hidden, state becomes false and
        /// play(false) stops the audio.
        /// </summary>
        public override void hold(Entity who, [CallerMemberName] string name = "")
        {
            base.hold(who, "hold");
            showEffect(false);
            state = false;
            Debug.Log(name);
            play(false);
        }

        /// <summary>
        /// Using it turns it on; play does not restart a clip that is already playing.
        /// </summary>
        public override void use(Entity who)
        {
            base.use(who);
            showEffect(true);
            state = true;
            Debug.Log("Useee");
            play(state);
        }

        public bool isPlaying
        {
            get
            {
                if (sound == null)
                    return false;

                return sound.isPlaying;
            }
        }

        /// <summary>
        /// Toggles both the effect's object and its emission; does nothing when there is no effect.
        /// </summary>
        public void showEffect(bool state = true)
        {
            if (effect != null)
            {
                if (state)
                {
                    effect.gameObject.SetActive(true);
                    effect.Play();
                }
                else
                {
                    effect.Stop();
                    effect.gameObject.SetActive(false);
                }
            }
        }
    }
}
