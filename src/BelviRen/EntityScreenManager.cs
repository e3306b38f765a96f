/*
 * Gives a bou's visual a click-detecting trigger and mouse feedback. Awake adds a kinematic
 * rigidbody and a circle trigger, records the shader name, and takes the drag thumbnail from the
 * parent Entity or Piece. Hovering fades a sprite-drawn object. The DragMe coroutine moves the
 * drag image with the mouse each frame while dragging stays true. If the release lands outside the
 * stage, DropOut clicks the matching board button.
 */
using Spine.Collections;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BelviRen {
    /*
    * Manages entitys colliders and visual representation of entitys displayed on screen
    * Deal with adjusting what's drawn on the screen 
    */
    public class EntityScreenManager : MonoBehaviour {
        string shaderName;
        protected const string ShaderOutlineNamePrefix = "Spine/Outline/";
        protected const string ShaderNormalNamePrefix = "Spine/";

        private bool dragging = false;
        private GameObject dragObj;
        private Sprite dragSprite;
        /// <summary>
        /// Static, so setting it on any instance stops ChangeCursor on every instance from changing
        /// the cursor.
        /// </summary>
        public static bool blockDrag = false;
        /// <summary>
        /// A zero hot spot puts the click point at the cursor texture's top-left corner.
        /// </summary>
        Vector2 hotSpot = Vector2.zero;
        CursorMode cursorMode = CursorMode.Auto;

        private void Awake() { // initialize values for this entity
            dragObj = null;
            if (dragObj != null) {
                dragObj.transform.parent = GameObject.Find("Canvas").transform;
                dragObj.AddComponent<Image>();
                dragObj.GetComponent<Image>().raycastTarget = false;
                dragObj.GetComponent<Image>().preserveAspect = true;
            }


            gameObject.AddComponent<CircleCollider2D>(); // Used to detect clicks on bou
            // The rigidbody is added only when missing, while the collider is added on every
            // Awake.
            if (!gameObject.GetComponent<Rigidbody2D>()) {
                gameObject.AddComponent<Rigidbody2D>(); // Used to detect clicks on bou
            }
            // Kinematic keeps physics from moving the object, and as a trigger with radius 2 and
            // offset (-3, 3) the collider only catches mouse events.
            transform.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            transform.GetComponent<CircleCollider2D>().isTrigger = true;
            transform.GetComponent<CircleCollider2D>().radius = 2f;
            transform.GetComponent<CircleCollider2D>().offset = new Vector2(-3, 3);

            // A mesh-drawn object takes its drag sprite from a parent Entity; otherwise a parent
            // Piece supplies it, so both paths read transform.parent.
            if (transform.GetComponent<MeshRenderer>()) {
                shaderName = transform.GetComponent<MeshRenderer>().sharedMaterial.shader.name;
                if (transform.parent.GetComponent<Entity>()) {
                    dragSprite = transform.parent.GetComponent<Entity>().sprite;
                }
            } else if (transform.parent.GetComponent<Piece>()) {
                dragSprite = transform.parent.GetComponent<Piece>().sprite;
            }

            if (dragObj != null) {
                dragObj.SetActive(false);
            }
        }

        void OnMouseEnter() { // Tell world about mouse events
            // Only sprite-drawn objects fade; mesh-drawn ones are left as they are, and the exit
            // handler restores alpha 1.
            if (!transform.GetComponent<MeshRenderer>()) {
                transform.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, 0.5f);
            }
        }

        void OnMouseExit() { // Tell world about mouse events
            if (!transform.GetComponent<MeshRenderer>()) {
                transform.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, 1);
            }
        }

        /// <summary>
        /// A null texture restores the system cursor; otherwise the TouchInput's cursorMouseOn
        /// texture is used, only when a Touch object is found.
        /// </summary>
        public void ChangeCursor(bool toDefault) {
            if (blockDrag == false) {
                if (toDefault) {
                    Cursor.SetCursor(null, hotSpot, cursorMode);
                } else {
                    if (GameObject.Find("Touch")) {
                        Cursor.SetCursor(GameObject.Find("Touch").GetComponent<TouchInput>().cursorMouseOn, hotSpot, cursorMode);
                    }
                }
            }
        }



        /*
         * Coroutine: Drag an image by following mouse position
         */
        private IEnumerator DragMe() {
            // Each frame until dragging turns false, the sprite is refreshed and the image follows
            // the mouse's screen position.
            while (dragging) {
                if (dragObj != null && dragSprite != null) {
                    dragObj.GetComponent<Image>().sprite = dragSprite;
                    dragObj.SetActive(true);
                    dragObj.transform.SetPositionAndRotation(Input.mousePosition, Quaternion.identity);
                    Debug.Log("Dragging IEnumerator");
                }
                yield return null;
            }
            // Once the loop ends, a release away from the screen area counts as a drop outside the
            // stage.
            if (GameObject.Find("Touch").GetComponent<TouchInput>().screenArea.mouseIsOver == false) {
                DropOut(dragSprite);
                Debug.Log("Droped Outside the stage!");
            }
            if (dragObj != null) {
                dragObj.SetActive(false);
            }
        }

        private void DropOut(Sprite thumb) {
            // Entries are matched by the sprite's string form, so every matching entry has its
            // button clicked, not just the first.
            for (int x = 0; x < GameObject.Find("Touch").GetComponent<TouchInput>().board.Count; x++) {
                Debug.Log("Searching!");
                if (GameObject.Find("Touch").GetComponent<TouchInput>().board[x].sprite.ToString() == thumb.ToString()) {
                    GameObject.Find("Touch").GetComponent<TouchInput>().board[x].GetComponentInChildren<Button>().onClick.Invoke();
                    Debug.Log("Perform Click!");
                }

            }
        }
    }
}
