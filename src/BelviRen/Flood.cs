/*
 * Plays a two-stage flood on Spine skeletons. Restart freezes skan[0] on its first layer-0 clip
 * with the second queued as a loop, and freezes skan[1] on a random layer-1 clip. Update waits out
 * the random delay, then unfreezes skan[0]; when that first clip completes the emitter stops,
 * skan[1] starts and notify gets true. After each finished skan[1] clip, the next Update starts
 * another and notifies again when animation is non-empty.
 */
using UnityEngine;
using Spine.Unity;
using Spine;
using System.Collections.Generic;

namespace BelviRen {
    public class Flood : Mood{
        public List<SkeletonAnimation> skan = new List<SkeletonAnimation>();
        [System.Serializable]
        public class AnimationName {
            public int layer;
            public string name;

            /// <summary>
            /// Keeps list order, so entries {0,"a"}, {1,"b"}, {0,"c"} asked for layer 0 give
            /// ["a","c"]; Restart relies on that order for first clip, then loop.
            /// </summary>
            public static List<string> getNames(List<AnimationName> list, int layer) {
                List<string> result = new List<string>();
                foreach(AnimationName item in list) {
                    if(item.layer == layer) {
                        result.Add(item.name);
                    }
                }
                return result;
            }
        }

        public List<AnimationName> aniName = new List<AnimationName>();
        private int state = -1; // -1 dead, 0 when we are counting down to start, and 1 when waiting for state 0 to complete and 2 when we are waiting for a random wait till looping
        public float minWait = 1;
        public float maxWait = 5;
        public ParticleSystem emitter;
        private bool send;
        
        public void AddStates(int id, List<string> names) {
            foreach(string name in names) {
                aniName.Add(new AnimationName() {
                    layer = id,
                    name = name
                });
            }
        }
        public override bool Active {
            set {
                // Unlike the base setter, this leaves targetAlpha untouched.
                this.active = value;
            }
        }

        private string PickState(List<string> list) {
            // Random.Range with ints excludes the upper bound, so every index can be picked; an
            // empty list makes index 0 out of range.
            int i = Random.Range(0, list.Count);
            return list[i];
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
            skan[0].ClearState();
            // Needs at least two layer-0 names and a skan[0]; the Complete handler calls notify,
            // so Restart needs a non-null function here.
            skan[0].state.SetAnimation(0, AnimationName.getNames(aniName, 0)[0], false).Complete += (TrackEntry te) => { //when first part of flood is done ...
                emitter.Stop();
                skan[1].state.TimeScale = 1;
                state = 2;
                notify(this.gameObject, true); //flood is here ...
            };
            skan[0].state.AddAnimation(0, AnimationName.getNames(aniName, 0)[1], true, 0); //the loop part
            // TimeScale 0 holds the first clip on its first frame until Update sees the delay
            // elapse.
            skan[0].state.TimeScale = 0;
            skan[0].gameObject.SetActive(true);
            if(skan.Count > 1 && skan[1] != null) {
                skan[1].gameObject.SetActive(true);
                skan[1].ClearState();
                // skan[1] is optional; it stays frozen until the first clip completes, so its
                // handler's reuse of startedOn and delay never meets the state-0 countdown.
                skan[1].AnimationState.SetAnimation(0, PickState(AnimationName.getNames(aniName, 1)), false).Complete += (TrackEntry te) => {
                    send = true;
                    startedOn = Time.time;
                    delay = Random.Range(minWait, maxWait);
                };
                skan[1].state.TimeScale = 0;
            }
        }

        public override void Update() {
            if(state == 0) { //0 pre event to flood time
                if(notify != null) {
                    float now = Time.time;
                    bool oldActive = this.active;
                    // Elapsed time only grows, so this flips once per Restart and moves to state
                    // 1.
                    active = now - startedOn > delay;
                    if(oldActive != this.active) { //flood time is here ...
                        state = 1;
                        if(skan.Count > 0) {
                            skan[0].state.TimeScale = 1;
                        }
                    }
                }
            } else if(send) {
                if(skan.Count > 1 && skan[1] != null) {
                    // Each SetAnimation returns a new track entry, so a fresh handler keeps the
                    // cycle going.
                    skan[1].state.SetAnimation(0, PickState(AnimationName.getNames(aniName, 1)), false).Complete += (TrackEntry te) => {
                        send = true;
                        startedOn = Time.time;
                        delay = Random.Range(minWait, maxWait);
                    };
                    if(animation != null && animation.Length > 0) {
                        Debug.Log("NOTIFY FLOOD");
                        notify(this.gameObject, true);
                    }
                    send = false;
                }
            }
        }
    }
}
