/*
 * Extends the holdable item with a particle effect and a Spine power animation that are shown
 * while held and hidden on drop. use stops running coroutines, takes the item through Item.use and
 * turns the effect on; drop goes through Item.drop, hides effect and power, and parks the object
 * at a fixed spot. Start looks up the power skeleton and, if the object is already held, the
 * holder's root bone, which FixedUpdate then needs in order to mirror the object's rotation with
 * the holder's Mesh child.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using Spine.Unity;
using System.Collections;
using Spine;

namespace BelviRen {
    public class Object : Item {
        public List<Power> powers = new List<Power>();
        protected ParticleSystem effect = null;
        public bool idle = false;
        public SkeletonAnimation powerAnim = null;
        public Transform initPowerTrans;
        public Transform initEffectTrans;
        public string powerAnimation = "";
        public Vector3 rootTransform = new Vector3();
        Vector3 rootPosition;
        Vector3 currentPos;
        Bone root;
        /// <summary>
        /// goUp is set by use and cleared by drop.
        /// </summary>
        public bool goDown = false, 
            goUp = false;

        [System.Serializable]
        public class Power {
            public string name;
            public Vector2 value;
        }

        public override BouType type => BouType.Object;

        public override void Awake() {
            base.Awake();
            // The effect is only searched for with at least two children; like Item.Awake, the
            // last ParticleSystem not tagged Bou, inactive ones included, is kept.
            if(transform.childCount > 1) {
                ParticleSystem[] kids = GetComponentsInChildren<ParticleSystem>(true);
                foreach(ParticleSystem kid in kids) {
                    if(!kid.CompareTag("Bou")) { //to avoid the "blocks" subitem
                        effect = kid;
                    }
                }
            }
        }

        public override void FollowHolder() {
            if(_holder == null) {
                return;
            }
            // Unlike Item.FollowHolder, this does not move or turn the transform; when held it
            // only makes sure the GameObject is active.
            if (effect != null) {
                Vector3 effectPosition = initEffectTrans.position;
                Quaternion effectRotation = initEffectTrans.rotation;
                float faceOrientation = facing ? -1 : 1;
                Vector3 effectPlace = new Vector3(_holder.position.x + faceOrientation * effectPosition.x, _holder.position.y + effectPosition.y);
            }
            if (powerAnim != null)
            {
                Debug.Log("AAAAAAAAAAAA");
                Vector3 powerPosition = initPowerTrans.position;
                Quaternion powerRotation = initPowerTrans.rotation;
                float faceOrientation = facing ? -1 : 1;
                Vector3 powerPlace = new Vector3(_holder.position.x + faceOrientation * powerPosition.x, powerPosition.y);
            }
            gameObject.SetActive(true);
        }

        public override void Start() {
            base.Start();
            if (powerAnim == null)
            {
                // With no assigned power skeleton, the first SkeletonAnimation found below the
                // object is used.
                powerAnim = gameObject.GetComponentInChildren<SkeletonAnimation>();
            }
            if (powerAnim != null) {
                initPowerTrans = powerAnim.transform;
                gameObject.SetActive(true);
            }
            gameObject.SetActive(true);
            // root is looked up only here, so an item picked up after Start has no root bone and
            // FixedUpdate skips its mirroring.
            if(_holder != null) {
                root = _holder.GetComponentInChildren<SkeletonAnimation>().Skeleton.FindBone("root");
            }
        }

        public override void FixedUpdate() {
            if(goUp){ 
                if(powerAnim != null){
                    Vector3 skeletonPosition = gameObject.GetComponentInChildren<SkeletonAnimation>().transform.position;
                    float faceOrientation = facing == true ? -1 : 1;
                    Vector3 powerPosition = new Vector3(_holder.position.x + faceOrientation * skeletonPosition.x, powerAnim.transform.position.y);
                }
            }
            if(root != null &&_holder != null) {
                rootPosition = root.GetWorldPosition(_holder.GetComponentInChildren<SkeletonAnimation>().transform);
                float faceOrientation = facing == true ? -1 : 1;
                Vector2 offset = _holder.getOffset(title);
                Vector3 powerPosition = new Vector3((_holder.position.x * faceOrientation) + 5, rootPosition.y);
                // Expects the holder to have a direct child named Mesh; a yaw of exactly 180 on it
                // turns this object to 180, anything else resets rotation to identity.
                if (_holder.transform.Find("Mesh").eulerAngles.y == 180f)
                {
                    this.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                }
                else
                {
                    this.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                }
                // currentPos follows the holder's position each physics step while held.
                currentPos = _holder.position;
            }
        }

        private IEnumerator UpAndDown()
        {
            gameObject.SetActive(true);
            var skeletonDataAsset = _holder.GetComponentInChildren<SkeletonAnimation>().skeletonDataAsset;
            while (this.gameObject.transform.position.y < 0)
            {
                Debug.Log(skeletonDataAsset.GetSkeletonData(false).FindBone("root").Y);

                // Vector3.Lerp clamps t to 1, so t = 3 moves straight to y = 0 in one frame; the
                // Vector2 target also sets z to 0.
                this.gameObject.transform.position = Vector3.Lerp(this.gameObject.transform.position, new Vector2(this.gameObject.transform.position.x, 0), 3f);
                yield return null;
            }
            // Holds at the top for 3 s, then drops to y = -7.7 the same way and waits 1 s.
            yield return new WaitForSeconds(3);
            while (this.gameObject.transform.position.y > -7.7f)
            {
                Debug.Log(skeletonDataAsset.GetSkeletonData(false).FindBone("root").Y);
                this.gameObject.transform.position = Vector3.Lerp(this.gameObject.transform.position, new Vector2(this.gameObject.transform.position.x, -7.7f), 3f);

                yield return null;
            }
            yield return new WaitForSeconds(1);
        }

        public override void use(Entity who) {
            // Stops every coroutine on this component, including Piece's enter and exit puffs,
            // before taking the item.
            base.StopAllCoroutines();
            base.use(who);
            showEffect();
            goUp = true;
        }

        public override void drop(bool applyToHolder = true, bool puff = false, [CallerMemberName] string name = "", [CallerLineNumber] int numb = 0) {
            // Item.drop clears _holder, so the check below finds none and the object rests at (0,
            // -4.1, 0) with no rotation.
            base.drop(applyToHolder, puff, "drop");
            goUp = false;
            Debug.Log($"{name} -----22----- {numb}");
            showEffect(false);
            showPower(false);
            if (_holder != null){
                Debug.Log(_holder.position);
                transform.SetPositionAndRotation(_holder.position, _holder.transform.rotation);
                return;
            }
            transform.SetPositionAndRotation(new Vector3(0, -4.1f, 0), Quaternion.identity);
        }

        private void showEffect(bool state = true) {
            if(effect == null) {
                // Reruns Awake to search for the effect when none was found yet.
                this.Awake();
            }
            if(effect != null) {
                effect.gameObject.SetActive(state);
            }
        }

        public void showPower(bool state = true) {
            if (effect != null)
            {
				showEffect(state);
			}
            if(powerAnim != null && powerAnim.AnimationState != null) {
                // The power animation is set on track 0, looping, even when state is false; only
                // its GameObject's active flag follows state.
                powerAnim.AnimationState.SetAnimation(0, powerAnimation, true);
                powerAnim.gameObject.SetActive(state);
            }
        }
    }
}
