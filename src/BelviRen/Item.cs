/*
 * Lets an Entity pick up, carry and put down a piece, switching between a resting look (index 0 of
 * stateSprite and stateTransform) and a held look (index 1). use assigns or keeps the holder and
 * records the item on the Entity, FollowHolder places the item at the holder's offset and mirrors
 * it with the holder's facing, and drop clears the holder and restores the resting look. Remove
 * locks the item first, so a later use does nothing.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace BelviRen {

    public class Item : Piece{
        /// <summary>
        /// Per-state pose; position is added as an offset to where the item is placed or carried.
        /// </summary>
        [System.Serializable]
        public class StateTransform {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        public override bool isItem => true;
        public bool state = false;
        public string animationName = "";

        bool locked = false;
        protected Entity _holder = null;
        public Entity Holder { get => _holder; set => _holder = value; }

        public bool Locked => locked;


        //image
        public SpriteRenderer image;
        public Sprite[] stateSprite;
        public float attackDistance;
        public float attackDuration;

        public StateTransform[] stateTransform;

        public override void Awake() {
            base.Awake();
            //find the important sprite
            if(transform.childCount > 0) {
                // Inactive children are included; the loop keeps the last SpriteRenderer not
                // tagged Bou, so with several candidates the last one in hierarchy order wins.
                SpriteRenderer[] kids = GetComponentsInChildren<SpriteRenderer>(true);
                foreach(SpriteRenderer kid in kids) {
                    if(!kid.CompareTag("Bou")) { //to avoid the "blocks" subitem
                        image = kid;
                    }
                }
            }
            // Expects a direct child named Sprite; transform.Find returns null otherwise and the
            // AddComponent call throws.
            Transform t = transform.Find("Sprite");
            t.gameObject.AddComponent<EntityScreenManager>();
        }

        public void setPuff(bool state) {
            // Passing true also finds inactive systems, so this can switch the Bou-tagged ones
            // back on.
            ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles) {
                if (particle.CompareTag("Bou")) {
                    particle.transform.gameObject.SetActive(state);

                }
            }
        }

        public void puffOut() {
			// Without the true flag only active particle systems are searched, so a disabled
			// PuffOut object is not played.
			ParticleSystem[] Particles = GetComponentsInChildren<ParticleSystem>();
			
			foreach(ParticleSystem p in Particles){
				if(p.name == "PuffOut"){
					p.Play();
				}
			}
        }


        public virtual void hold(Entity who, [CallerMemberName] string name = "") {
            use(who);
        }

        public virtual void use(Entity who) {
            // Returns early for the current holder, so repeating use with the same Entity does
            // nothing; a locked item never changes hands.
            if(_holder == who || locked) {
                return;
            }
            Vector2 offset = who == null ? Vector2.zero : who.getOffset(title);
            Vector3 heldPosition = who == null ? Vector3.zero : new Vector3(offset.x, offset.y, 0);
            Quaternion heldRotation = Quaternion.identity;
            Vector3 heldScale = Vector3.one;
            if(stateSprite != null && stateSprite.Length > 1) {
                image.sprite = stateSprite[1];
            }
            if(stateTransform != null && stateTransform.Length > 1 && stateTransform[1] != null) {
                heldPosition = (who == null ? Vector3.zero : new Vector3(offset.x, offset.y, 0)) + stateTransform[1].position;
                heldRotation = stateTransform[1].rotation;
                heldScale = stateTransform[1].scale;
            }
            Entity it = null;
            // it is the existing holder when there is one, otherwise who; so use(B) on an item
            // held by A keeps A as holder, and use(null) on a free item releases it.
            if(_holder == null) {
                if(who != null) {
                    it = who;
                }
            } else {
                it = this._holder;
            }
            
            if(it == null) {
                //release
                state = false;
                _holder = null;
                show(true);
            } else  {
                state = true;
                // The Entity takes the item only if its hands are empty or already hold it; the
                // item is hidden when the holder knows animationName.
                if(it.holding == this || it.holding == null) {
                    _holder = it;
                    show(!_holder.knows(animationName));
                    if(it.holding == null) {
                        it.holding = this;
                    }
                }
                heldPosition += new Vector3(it.position.x, it.position.y, 0);
            }
            transform.localScale = heldScale;
            if (who != null)
                who.halt("use");
        }

        public virtual void drop(bool applyToHolder=true, bool puff= false, [CallerMemberName] string name = "", [CallerLineNumber] int numb = 0) {
            Vector3 holder_position = Vector3.zero;
            Quaternion holder_rotation = Quaternion.identity;
            Vector3 holder_scale = Vector3.one;
            if(stateSprite != null && stateSprite.Length > 0) {
                image.sprite = stateSprite[0];
            }
            if(stateTransform != null && stateTransform.Length > 0 && stateTransform[0] != null) {
                holder_position = stateTransform[0].position;
                holder_rotation = stateTransform[0].rotation;
                holder_scale = stateTransform[0].scale;
            }
            AudioSource audioSource;
            // When held, the item takes the resting scale and, if the holder still reports holding
            // something, the holder's drop(false) runs before _holder is cleared.
            if (_holder != null){
                Entity holderEntity = _holder.GetComponent<Entity>();
                Vector3 drop_position = new Vector3(position.x, position.y);
                holder_position.x += holderEntity.x;
                holder_position.y += holderEntity.y;
                transform.localScale = holder_scale;

                Entity holder = _holder.GetComponent<Entity>();
                if (holder.holding != null){
                    holder.drop(false);
                }
            }

            // Any sound the item is playing stops on drop.
            audioSource = GetComponent<AudioSource>();
            if (audioSource != null){
                if (audioSource.isPlaying){
                    audioSource.Stop();
                }
            }

            _holder = null;
            show(true);

            if(puff){
                puffOut();
            }

            return;
        }

        public virtual void show(bool state=true) {
            if(image != null) {
                image.gameObject.SetActive(state);
            }
        }
        public override void Remove(bool instant = false) {
            // Locking first makes use return early during and after removal, so nothing can pick
            // the item up again.
            locked = true;
            drop();
            base.Remove(instant);
        }
        public virtual void FollowHolder() {
            if(_holder == null) {
                return;
            }
            if(_holder.knows(animationName)) {
                show(false);
            }
            Vector3 heldPosition = Vector3.zero;
            Quaternion heldRotation = Quaternion.identity;
            Vector3 heldScale = Vector3.one;
            // flip is -1 when the holder's facing is true, mirroring both the state offset and the
            // holder offset on x.
            int flip = _holder.facing ? -1 : 1;
            if(stateTransform != null && stateTransform.Length > 1 && stateTransform[1] != null) {
                heldPosition = stateTransform[1].position;
                heldPosition.x *= flip;
                heldRotation = stateTransform[1].rotation;
                heldScale = stateTransform[1].scale;
            }
            transform.localScale = heldScale;
            Vector2 offset = _holder.getOffset(title);
            // Example: holder at (2, 0) with facing true, offset (1, 0.5), held position (0.2,
            // 0.1): x = -0.2 + 2 - 1 = 0.8, y = 0.1 + 0.5 = 0.6.
            heldPosition += new Vector3(_holder.position.x + flip * offset.x, _holder.position.y + offset.y, 0);
            transform.SetPositionAndRotation(heldPosition, heldRotation);
            // Turn gets the holder's facing, so the item's children rotate with it.
            Turn(_holder.facing);
        }

        public void Place(Vector3 where) {
            // The resting offset is added to where; rotation and scale only change when a resting
            // transform exists.
            Vector3 placedPosition = where;
            Quaternion placedRotation = Quaternion.identity;
            if(stateTransform != null && stateTransform.Length > 0 && stateTransform[0] != null) {
                placedPosition += stateTransform[0].position;
                placedRotation = stateTransform[0].rotation;
                transform.localScale = stateTransform[0].scale;
            }
            transform.SetPositionAndRotation(placedPosition, placedRotation);
        }
    }
}
