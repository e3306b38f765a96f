/*
 * Runs a countdown and a repeating pulse for a visual mood. Restart picks a random delay and
 * interval, resets active and starts fading the sprite in. Update, while notify is set, flips
 * active once elapsed time exceeds delay and calls notify with false; after that, each time
 * interval passes since lastInterval it clears the parent's particles, restarts the fade and calls
 * notify with true. Clear, Hide and Remove stop the fade and detach, disable or destroy the
 * object.
 */
using UnityEngine;
using System.Collections;

namespace BelviRen {
    public class Mood : MonoBehaviour{
        public int mood;
        public SpriteRenderer sprite;
        public string animation = "idle";
        public float minDelay = 10;
        public float maxDelay = 30;
        public float minInterval;
        public float maxInterval;

        public float startedOn;
        public float lastInterval;
        protected float delay;
        public float interval;
        protected bool fading;
        protected float fadeStart;
        protected float alpha;
        protected float targetAlpha;
        protected bool active;
        public System.Action<GameObject, bool> notify;
        public virtual bool Active {
            get {
                return active;
            }
            set {
                active = value;
                if(active) {
                    targetAlpha = 1;
                } else {
                    targetAlpha = 0;
                }
            }
        }

        public void Awake() {
            if(sprite != null) {
                sprite.color = Colors.invisible;
            }
        }

        public virtual void Restart(System.Action<GameObject, bool> function = null, bool instant = false) {
            if(!this.gameObject.activeSelf) {
                alpha = 0;
                this.targetAlpha = 1;
                SetAlpha(0);
                this.gameObject.SetActive(true);
            }
            startedOn = Time.time;
            delay = Random.Range(minDelay, maxDelay);
            // When both interval bounds are 0 the interval is 0 and Update never pulses.
            interval = Random.Range(minInterval, maxInterval);
            active = false;
            notify = function;
            // Fade is started by name below, so stopping by the same string ends any fade already
            // running before alpha is reset.
            StopCoroutine("Fade");
            SetAlpha(0);
            this.targetAlpha = 1;
            // instant shows the sprite at full alpha at once; otherwise Fade runs from fadeStart.
            if(instant) {
                SetAlpha(1);
            } else {
                this.fadeStart = Time.time;
                SetAlpha(0);
                StartCoroutine("Fade");
            }
        }

        public void Clear() {
            StopCoroutine("Fade");
            SetAlpha(0);
            notify = null;
            active = false;
        }

        public void Hide() {
            StopCoroutine("Fade");
            active = false;
            this.alpha = 0;
            // targetAlpha stays 1 so a later Fade still aims at full.
            targetAlpha = 1;
            SetAlpha(0);
            this.gameObject.SetActive(false);
        }

        public void Remove() {
            Clear();
            this.gameObject.SetActive(false);
            Destroy(this.gameObject);

        }

        public virtual void Update() {
            float now = Time.time;
            bool oldActive = this.active;
            if(notify != null) {
                // Elapsed time only grows, so active flips at most once per Restart and the branch
                // below handles every later frame.
                this.active = now - startedOn > delay;
                if(oldActive != this.active) {
                    notify(this.gameObject, false);
                } else if(active) {
                    //is there an interval?
                    if(interval > 0 && now - lastInterval > interval) {
                        // Reached once interval has passed since lastInterval; Restart does not
                        // reset lastInterval, so the first pulse is timed from the last recorded
                        // pulse, or from time 0.
                        Debug.Log("Zap!");
                        // Needs a parent transform; only the first ParticleSystem found under it
                        // is cleared.
                        ParticleSystem particles = this.transform.parent.GetComponentInChildren<ParticleSystem>();
                        if (particles != null){
                            particles.Clear();
						}
                        if (sprite != null) {
                            StopCoroutine("Fade");
                            SetAlpha(0);
                            this.targetAlpha = 1;
                            this.fadeStart = Time.time;
                            StartCoroutine("Fade");
                        }
                        Debug.Log("NOTIFY MOOD");
                        notify(this.gameObject, true);
						lastInterval = now;
                    }
                }
            }
        }

        private void SetAlpha(float value) {
            this.alpha = value;
            if(sprite != null) {
                sprite.color = new Color(1, 1, 1, value);
            }
        }

        public IEnumerator Fade() {
            fading = true;
            while (System.Math.Abs(alpha - this.targetAlpha) > 0.01f){
                // The fade is paced by delay, not a separate duration: with delay 20, alpha
                // reaches 0.5 ten seconds after fadeStart.
                float t = (Time.time - fadeStart) / delay;
                SetAlpha(t);
                // Steps at most every 0.01 s of game time; the loop ends once alpha is within 0.01
                // of targetAlpha.
                yield return new WaitForSeconds(0.01f);
            }
            SetAlpha(targetAlpha);
            fading = false;
        }

    }
}
