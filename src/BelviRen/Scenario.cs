/*
 * Fades a scenery object between groups of sprites, where each group is a run of SpriteRenderers
 * that share a parent and the target group is faded to full opacity while the others fade out.
 * Setup gathers the renderers once, assigns sorting orders and moves Front-tagged renderers under
 * FrontLayer. Show, Hide and the state setter pick a target group, and the Transition coroutine
 * lerps every group's alpha toward it. current and target map a group index to an alpha and must
 * keep the keys 0 to n-1, because the loops index them by position. When a fade finishes, the
 * scenario plays or stops itself and hides or shows the scene's State object, then runs
 * AfterTransition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BelviRen {
    /// <summary>
    /// Pairs a renderer with the group index that Setup assigned to it.
    /// </summary>
    public class Layer {
        public int group;
        public SpriteRenderer renderer;
    }

    public class Scenario : Environment {

        [HideInInspector]
        public Transform BackLayer;
        [HideInInspector]
        public Transform FrontLayer;
        
        protected List<Layer> layers = new List<Layer>();

        public float transitionSpeed = 1;
        
        protected float transitionStart;
        
        /// <summary>
        /// The group last reached by a transition or instant update; -1 means none.
        /// </summary>
        protected int currentGroup = -1;
        protected Dictionary<int, float> current = new Dictionary<int, float>();
        
        protected int targetGroup = -1;
        /// <summary>
        /// Maps a group index to its target alpha: 1 for targetGroup and 0 for every other group.
        /// </summary>
        protected Dictionary<int, float> target = new Dictionary<int, float>();

        protected bool inTransition;
        /// <summary>
        /// Invoked at the end of each finished transition or instant update; Hide uses it to take
        /// Front renderers back.
        /// </summary>
        protected Action AfterTransition;


        public override BouType type { get { return BouType.Scenario; } }



        /// <summary>
        /// Setting a new group starts the fade, an inactive object ignores the change, and -1 fades
        /// every group to 0. If a fade is already running, it follows the new targets on its next
        /// step.
        /// </summary>
        public int state {
            get {
                return currentGroup;
            }
            set {
                if (targetGroup != value) {
                    if (!gameObject.activeSelf) return;
                    targetGroup = value;
                    for (int i = 0; i < target.Count; i++) {
                        target[i] = (i == value ? 1 : 0);
                    }
                    print("not trans");

                    if (!inTransition) {
                        print(" trans");
                        inTransition = true;
                        transitionStart = Time.time;
                        StartCoroutine(nameof(Transition));
                    }
                }
            }
        }

        /// <summary>
        /// Total remaining alpha gap over all groups; with current {0:1, 1:0} and target {0:0, 1:1}
        /// it is 2.
        /// </summary>
        public float difference {
            get {
                float dif = 0;
                foreach (var elem in target)
                    dif += Math.Abs(elem.Value - current[elem.Key]);
                return dif;
            }
        }






        /// <summary>
        /// Makes every layer outside groups invisible; layers inside are set visible only when
        /// showMatches is true and are otherwise left as they are. A null list hides all layers.
        /// </summary>
        protected void HideAllBesides(List<int> groups = null, bool showMatches = false) {
            foreach (Layer layer in layers) {
                SpriteRenderer renderer = layer.renderer;
                if (groups != null && groups.IndexOf(layer.group) >= 0) {
                    if (showMatches) {
                        renderer.color = Colors.visible;
                    }
                }
                else renderer.color = Colors.invisible;
            }
        }






        /// <summary>
        /// Runs once: a second call, or a missing BackLayer or FrontLayer, only logs a warning.
        /// </summary>
        protected void Setup() {
            if (layers.Count > 0) {
                Debug.LogWarningFormat("Warning@Scenario.Setup: This Scenario was already Setup.");
                return;
            }
            if (BackLayer == null || FrontLayer == null) {
                Debug.LogWarningFormat("Warning@Scenario.Setup: The back/front layer isn't defined!");
                return;
            }
            
            base.Start();

            // groupCounter starts at -1 so that the first renderer opens group 0.
            int groupCounter = -1;
            int orderCounter = 0;
            transform.parent = BackLayer;
            var renderers = transform.GetComponentsInChildren<SpriteRenderer>(includeInactive: true);
            Transform lastRef = null;
            foreach (var renderer in renderers) {
                // Count changed
                if (lastRef == null || renderer.transform.parent != lastRef) {
                    lastRef = renderer.transform.parent;
                    groupCounter++;
                }

                orderCounter++;
                layers.Add(new Layer() { group = groupCounter, renderer = renderer });
                // sortingOrder rises 1, 2, 3 in collection order, so later renderers draw on top.
                renderer.sortingOrder = orderCounter;

                // Every group starts fully transparent in both maps.
                if (!current.ContainsKey(groupCounter)) {
                    current.Add(groupCounter, 0);
                    target.Add(groupCounter, 0);
                }

                // Front-tagged renderers move under FrontLayer only after they have been grouped
                // and ordered, so they keep both.
                if (renderer.CompareTag("Front")) {
                    renderer.transform.parent = FrontLayer;
                    
                }
            }
        }






        /// <summary>
        /// Shows this scenario with a transition animation, if possible.
        /// </summary>
        public void Show(int targetState = 0, bool instant = false) {
            // Sets up on the first show.
            if (layers.Count == 0) {
                Setup();
            }
            // An instant show snaps the alphas to the target and plays the group immediately;
            // otherwise the current alphas are applied first and the state setter starts the fade.
            if (instant) {
                UpdateTarget(targetState);
                UpdateLayers(instant: true);
                play(targetGroup);
                return;
            }
            UpdateLayers(instant: false);
            state = targetState;
        }









        /// <summary>
        /// Fades all groups to 0 and afterwards returns Front renderers under this object; with
        /// instant, the alphas snap and AfterTransition runs at once.
        /// </summary>
        public void Hide(bool instant = false) {
            state = -1;
            AfterTransition = () => {
                foreach (Layer layer in layers) {
                    var renderer = layer.renderer;
                    if (renderer.CompareTag("Front")) {
                        renderer.transform.parent = transform;
                    }
                }
            };
            UpdateLayers(instant);
        }






        /// <summary>
        /// Brings every renderer back under this object before destroying it, so renderers moved to
        /// FrontLayer are destroyed along with it.
        /// </summary>
        private void SelfDestruct() {
            for (int i = 0; i < layers.Count; i++) {
                layers[i].renderer.transform.parent = transform;
            }
            gameObject.SetActive(false);
            GameObject.Destroy(gameObject);
        }

        /// <summary>
        /// Removal destroys the scenario at once through SelfDestruct, whatever instant was passed.
        /// </summary>
        public override void Remove(bool instant = false) {
            instant = true;
            if (instant) {
                SelfDestruct();
            } else {
                state = -1;
                AfterTransition = () => {
                    SelfDestruct();
                };
            }
        }








        /// <summary>
        /// Makes the same target update as the state setter, without the active check and without
        /// starting a fade.
        /// </summary>
        protected void UpdateTarget(int state) {
            targetGroup = state;
            for (int i = 0; i < target.Count; i++) {
                target[i] = (i == targetGroup ? 1 : 0);
            }
        }








        /// <summary>
        /// Writes each group's alpha into its renderers' color and resets RGB to white; instant
        /// first copies target into current and runs AfterTransition.
        /// </summary>
        protected void UpdateLayers(bool instant = false) {
            if (instant) {
                for (int i = 0; i < current.Count; i++) {
                    current[i] = target[i];
                }
                currentGroup = targetGroup;
                if (AfterTransition != null) AfterTransition();
            }
            foreach (Layer layer in layers) {
                layer.renderer.color = new Color(1, 1, 1, current[layer.group]);
            }
        }





        /// <summary>
        /// Moves each alpha by a delta fraction of its remaining gap: with delta 0.02, an alpha
        /// going from 0 toward 1 becomes 0.02, then 0.0396. Mathf.Lerp clamps delta to 1, so a
        /// transitionSpeed of 0 snaps at once.
        /// </summary>
        protected void MorphState(float delta) {
            for (int i = 0; i < current.Count; i++) {
                current[i] = Mathf.Lerp(current[i], target[i], delta);
            }
        }



        
        public IEnumerator Transition() {
        // Steps about every 0.01 s until the total gap is at most 0.05; the final alphas are
        // applied as they are, not snapped to the target.
        while (difference > 0.05f) {
                        MorphState(Time.deltaTime / transitionSpeed);
                        UpdateLayers(instant: false);
                        yield return new WaitForSeconds(0.01f);
                    }
                    currentGroup = targetGroup;
                    UpdateLayers(instant: false);
                    inTransition = false;
                    // Group 0 is the one that plays: any State object found is hidden. Any other
                    // group, including -1, stops this scenario and shows the State object if one
                    // is found.
                    if (currentGroup == 0)
                    {
                        State state = FindObjectOfType<State>();
                        if (state != null)
                            state.Hide();

                        play(targetGroup);
                    }
                    else
                    {
                        this.stop();
                        State state = FindObjectOfType<State>();
                        if (state != null)
                            state.Show();
                    }
                    
                    if (AfterTransition != null)
                        AfterTransition();
                    
                    yield return null;
                
                        
            
        }
        


        /// <summary>
        /// Matches only the renderers' own transforms, not their descendants.
        /// </summary>
        public bool Contains(Transform child) {
            foreach (Layer layer in layers) {
                if (layer.renderer.transform == child)
                    return true;
            }
            return false;
        }




    }
}
