using UnityEngine.Assertions;
using UnityEngine;

namespace BelviRen {
    /// <summary>
    /// Fly counts down its delay to state 1, then notifies as the base Mood does; it never touches
    /// flyEmitter.
    /// </summary>
    public class Fly : Mood{
        private int state = -1; // -1 dead, 0 when we are counting down to start, and 1 when waiting for state 0 to complete and 2 when we are waiting for a random wait till looping
        public ParticleSystem flyEmitter;
        /// <summary>
        /// Replaces the base setter so no fade target is set.
        /// </summary>
        public override bool Active {
            set {
                this.active = value;
            }
        }

        void Start() {
        }

        public override void Restart(System.Action<GameObject, bool> function = null, bool instant = false) {
            if(!this.gameObject.activeSelf) {
                this.gameObject.SetActive(true);
            }
            state = 0;
            startedOn = Time.time;
            delay = Random.Range(minDelay, maxDelay);
            active = false;
            notify = function;
        }

        public override void Update() {
            if(state == 0) { //0 pre event to cloud time
                if(notify != null) {
                    float now = Time.time;
                    bool oldActive = this.active;
                    active = now - startedOn > delay;
                    if(oldActive != this.active) {
                        //cloud time
                        state = 1;
                        notify(this.gameObject, false);
                    }
                }
            }
        }
    }
}
