/*
 * Gives a scene piece enter and exit puffs, removal and left-right turning. Enter and exit are
 * coroutines that replay particle children by toggling their GameObjects and then change
 * visibility; Remove either destroys at once or plays the exit puff before destroying. Puff
 * children are found by index: child 0 for enter, child 1 for exit.
 */
using UnityEngine;
using System.Collections;

namespace BelviRen {

    public class Piece : Bou {
        protected Vector3 target = Vector3.zero;
        public bool facing;
        public IEnumerator AnimateEnter() {
            if(transform.childCount < 3) {
                // With fewer than three children this waits one frame and then still goes on to
                // child 0.
                yield return null;
            }
            ParticleSystem particles = transform.GetChild(0).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule settings = particles.main;
            particles.gameObject.SetActive(false);
            // Deactivating and reactivating restarts the particle system if it is set to play on
            // awake.
            particles.gameObject.SetActive(true);
            yield return new WaitForSeconds(0.4f);
            setVisible(true);
            yield return null;
        }

        public IEnumerator AnimateExit(bool destroy = false) {
            if(transform.childCount >= 3) {
                ParticleSystem particles = transform.GetChild(1).GetComponent<ParticleSystem>();
                ParticleSystem.MainModule settings = particles.main;
                // playOnAwake is on only across the reactivation, so the exit puff starts now but
                // not on later activations.
                settings.playOnAwake = true;
                particles.gameObject.SetActive(false);
                particles.gameObject.SetActive(true);
                settings.playOnAwake = false;
                yield return new WaitForSeconds(0.2f);
                setVisible(false);
            }
            if(destroy) {
                gameObject.SetActive(false);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        public void puff(bool enter=true) {
            // Coroutines cannot start on an inactive GameObject, so an inactive piece skips the
            // puff.
            if (gameObject.activeSelf)
            {
                if (enter)
                {
                    StartCoroutine(nameof(AnimateEnter));
                }
                else
                {
                    StartCoroutine("AnimateExit", false);
                }
            }
        }

        public virtual void Initialize(System.Collections.Generic.Dictionary<int, float> steps = null) {
            createdOn = Time.time;
        }

        public override void Remove(bool instant=false) {
            if(instant) {
                gameObject.SetActive(false);
                Destroy(gameObject);
            } else {
                // Reactivated because the exit coroutine needs an active object; passing true
                // makes AnimateExit destroy it after the puff.
                gameObject.SetActive(true);
                StartCoroutine(nameof(AnimateExit), true);
            }
        }

        public virtual void Turn(bool left) {
            // Example: with the object at yaw 30, Turn(true) gives children yaw 210 and
            // Turn(false) yaw 30; children tagged Bou or on layer 8 keep their rotation.
            Quaternion yaw = Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y + (left ? 180 : 0), transform.rotation.eulerAngles.z);
            Transform[] kids = GetComponentsInChildren<Transform>(false);
            foreach(Transform kid in kids) {
                if(!kid.CompareTag("Bou") && kid.gameObject.layer != 8) {
                    kid.localRotation = yaw;
                }
            }
            facing = left;
        }

        public void lookAt(Bou what) {
            // Faces left when the target lies at a smaller x.
            Turn(what.x < this.x);
        }

        public virtual void OnTriggerEnter2D(Collider2D collision) {
            Debug.Log($"Collision with {collision.name}");
        }

        public virtual void OnTriggerExit2D(Collider2D collision) {
            Debug.Log($"No longer touching {collision.name}");
        }
    }
}
