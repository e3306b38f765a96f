using UnityEngine.UI;
using UnityEngine;


//This module defines a universal interface for playing in a variety of world types. The
//critters in the world are bous that respond to commands by either switching to a new animation
//sequence or by moving in their environment. They can also collide with the ground or with each
//other and add forces to each other.
//BelviRen. : Animatting childhood

namespace BelviRen {
    //parent class Bou bou: the most basic instance of a defined object in the game
    //each object has a model and can be viewed and gives the game basic costume data
    //size height pos Rect and bounds
    //Height can help with fitting shadows
    public class Bou : MonoBehaviour {
        public string title;
        public Sprite sprite;
        public int version = 0;
        [HideInInspector]
        public float createdOn;

        private bool visible;

        virtual public BouType type { get { return BouType.None; } } //Each subclass of Bou should override this and include its own type enum

        virtual public bool isEnvironment { get { return false; } } // override and use in subclasses to explicitly compare type
        virtual public bool isEntity { get { return false; } } // override and use in subclasses to explicitly compare type
        virtual public bool isItem { get { return false; } } // override and use in subclasses to explicitly compare type

        /// <summary>
        /// The position drops the transform's z value.
        /// </summary>
        virtual public Vector2 position { get { return (Vector2)this.transform.position; } }
        virtual public float x { get { return this.transform.position.x; } }
        virtual public float y { get { return this.transform.position.y; } }

        virtual public float Width {
            get {
                // Width and Height use the first RectTransform found on this object or its
                // children, and return 0 when there is none.
                RectTransform rect = GetComponentInChildren<RectTransform>();
                if (rect != null) {
                    return rect.rect.width;
                } else {
                    return 0f;
                }
            }
        }
        virtual public float Height {
            get {
                RectTransform rect = GetComponentInChildren<RectTransform>();
                if (rect != null) {
                    return rect.rect.height;
                } else {
                    return 0f;
                }
            }
        }

        virtual public void Awake() {
            // Records the game time at which this object was created.
            createdOn = Time.time;
        }
        virtual public void Start() {
        }

        /// <summary>
        /// Passing null flips visibility; passing a value sets it, and nothing is done when it
        /// already matches.
        /// </summary>
        public void setVisible(bool? state = null) {
            bool next;
            if (state == null) {
                next = !visible;
            } else {
                next = (bool)state;
            }
            if (next == visible) {
                return;
            }
            visible = next;

            // Inactive children are included, so hidden parts are also updated; renderers tagged
            // "Bou" are never changed.
            foreach (SpriteRenderer renderer in transform.GetComponentsInChildren<SpriteRenderer>(true)) {
                if (!renderer.CompareTag("Bou")) {
                    renderer.enabled = next;
                }
            }
            foreach (MeshRenderer renderer in transform.GetComponentsInChildren<MeshRenderer>(true)) {
                if (!renderer.CompareTag("Bou")) {
                    renderer.enabled = next;
                }
            }
        }

        virtual public void FixedUpdate() {
        }

        //Descends existing children of object that are renderers and sets sorting layer
        public string layer { //Note: Sprite sorting is not affected by local renderer position in the z but by their parents, move parents instead if wish to change layer
            get {
                return _layer;
            }
            set {
                // Setting the same layer again does nothing.
                if (value == _layer) {
                    return;
                }
                // Only active children are updated; renderers tagged "Bou" or on Unity layer 8
                // keep their own sorting.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(false)) {
                    if (!renderer.CompareTag("Bou") && renderer.gameObject.layer != 8) {
                        renderer.sortingLayerName = value;
                    }
                }
                _layer = value;
            }
        }
        /// <summary>
        /// -1 means no order has been set yet; unlike layer, setting order always goes through
        /// every renderer, even when the value is the same.
        /// </summary>
        int _order = -1;
        private string _layer = "Default";

        public int order {//Note: Sprite sorting is not affected by local renderer position in the z but by their parents, move parents instead if wish to change layer when need to assign child datum
            get {
                return _order;
            }
            set {
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(false)) {
                    if (!renderer.CompareTag("Bou") && renderer.gameObject.layer != 8) {
                        renderer.sortingOrder = value; //Does not physically  order them, that is why I say that may want to use the z of parents
                    }
                }
                _order = value;
            }
        }

        virtual public void Remove(bool instant = false) {
            // Without instant, this method does nothing here, so subclasses are left to handle a
            // delayed removal.
            if (instant) {
                // The object is deactivated first because Destroy only takes effect at the end of
                // the frame.
                gameObject.SetActive(false);
                Destroy(gameObject);
            }
        }
    }
}
