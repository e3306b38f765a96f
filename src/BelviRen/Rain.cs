/*
 * Stages rain that turns into a flood with fish swimming through it. Restart caches the first two
 * child skeletons (flood, then fishes), freezes the flood on water_rising with the flood loop
 * queued, and freezes a fish pass. Update waits out the random delay, then unfreezes the flood;
 * when water_rising completes the emitter stops, the fishes start and notify gets false. Each
 * finished fish pass then waits 1 to 5 seconds before Update starts another from a random side.
 */
using UnityEngine;
using Spine.Unity;
using Spine;

namespace BelviRen {
    public class Rain : Mood{
        private int state = -1; // -1 dead, 0 when we are counting down to start, and 1 when waiting for state 0 to complete and 2 when we are waiting for a random wait till looping
        public ParticleSystem rainEmitter;
        private SkeletonAnimation skanFlood = null;
        private TrackEntry trenFlood = null;
        private SkeletonAnimation skanFishes = null;
        private TrackEntry trenFishes = null;
        private bool sendFish;

        public override bool Active {
            set {
                this.active = value;
            }
        }
        private string PickFishDirection() {
            // Even odds between "swim-from-left" and "swim-from-right".
            string result = "swim-from-";
            if(Random.value < 0.5f) {
                result += "left";
            } else {
                result += "right";
            }
            return result;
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
            if(skanFlood == null) {
                SkeletonAnimation[] skan = GetComponentsInChildren<SkeletonAnimation>(true);
                // Looked up once and reused on later Restarts; child order decides which skeleton
                // floods and which carries fish.
                skanFlood = skan.Length > 1 ? skan[0] : null;
                if(skanFishes == null) {
                    skanFishes = skan.Length > 0 ? skan[1] : null;
                }
            }
            skanFlood.gameObject.SetActive(true);
            skanFlood.ClearState();
            trenFlood = skanFlood.state.SetAnimation(0, "water_rising", false); //the first part of flood
            // Runs once water_rising finishes; notify must be non-null by then.
            trenFlood.Complete += (TrackEntry te) => { //when first part of flood is done ...
                Debug.Log("flood complete");
                rainEmitter.Stop();
                skanFishes.state.TimeScale = 1;
                state = 2;
                notify(this.gameObject, false); //flood is here ...
            };
            skanFlood.state.AddAnimation(0, "flood", true, 0); //the loop part
            // TimeScale 0 holds the flood on its first frame until the countdown ends.
            skanFlood.state.TimeScale = 0;

            if(skanFishes == null) {
                SkeletonAnimation[] skan = GetComponentsInChildren<SkeletonAnimation>(true);
                skanFishes = skan.Length > 0 ? skan[1] : null;
            }
            skanFishes.gameObject.SetActive(true);
            skanFishes.ClearState();
            trenFishes = skanFishes.AnimationState.SetAnimation(0, PickFishDirection(), false);
            // The fishes stay frozen until the flood completes, so this reuse of startedOn and
            // delay never overlaps the state-0 countdown.
            trenFishes.Complete += (TrackEntry te) => {
                sendFish = true;
                startedOn = Time.time;
                delay = Random.Range(1f, 5);
            };
            skanFishes.state.TimeScale = 0;
        }

        public override void Update() {
            if(state == 0) { //0 pre event to flood time
                if(notify != null) {
                    float now = Time.time;
                    bool oldActive = this.active;
                    active = now - startedOn > delay;
                    if(oldActive != this.active) { //flood time is here ...
                        state = 1;
                        skanFlood.state.TimeScale = 1;
                    }
                }
            } else if(sendFish) {
                // Unlike Flood, the next fish waits out the picked 1 to 5 s delay after the last
                // one finished.
                if(Time.time - startedOn > delay) {
                    skanFishes.state.ClearTrack(0);
                    trenFishes = skanFishes.state.SetAnimation(0, PickFishDirection(), false);
                    sendFish = false;
                    // Each new track entry needs its own handler to keep the cycle going.
                    trenFishes.Complete += (TrackEntry te) => {
                        sendFish = true;
                        startedOn = Time.time;
                        delay = Random.Range(1f, 5);
                    };
                }
            }
        }
    }
}
