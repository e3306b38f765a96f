/*
 * Drives a player character whose held item takes over its attacks, turning and animations, and
 * which can float upward when it uses an item with a float power. act is the entry point for
 * actions. It filters out repeated or blocked requests, then either routes the request through the
 * held item or maps it to an occupied flag, and finally animates and plays a sound. The float
 * state lives in goUp, goDown and inGround: act and drop set the flags, and FixedUpdate moves the
 * character toward lift or back down to y = -4.6 on each physics step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace BelviRen {
    public class Protagonist : Entity {

        public override BouType type { get { return BouType.Protagonist; } }

        public void RefreshEntityWalk()
        {
            walk(transform.localPosition.x, transform.localPosition.y);
        }

        /// <summary>
        /// Turning also turns the held item, so it keeps facing the same way as its holder.
        /// </summary>
        public override void Turn(bool left) {
            base.Turn(left);
            if (holding != null)
                holding.Turn(left);            
        }

        
        /// <summary>
        /// While something is held, its attack distance replaces the character's own, and
        /// getAttackDuration below follows the same rule.
        /// </summary>
        public override float getAttackDistance() {
            if (holding != null)
                return holding.attackDistance;
            return attackDistance;
        }
        public override float getAttackDuration() {
            if (holding != null)
                return holding.attackDuration;
            return attackDuration;
        }

        public override void act(string how, int times = 0, bool bypass = false, bool track =false, bool quiet = false, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", [System.Runtime.CompilerServices.CallerLineNumber] int number = 0) {
            // Rejects the request when it repeats the current action without bypass, when the
            // character is at zero health and already in ko, or while it is airborne and occupied,
            // so a float or fall cannot be interrupted.
            if ((!bypass && _doing == how) || (health <= 0 && _doing == "ko") || (!inGround && occupied))
                return;

            preact(how,times);

            // Only a free character, or a bypass call, changes action; otherwise execution skips
            // to Animate with the action field left as it was.
            if (!occupied || bypass) {
                if (how == doing) return;
                // A use request clears holdIt, so the held-item branch below can handle it.
                if (holdIt && how == "use") holdIt = false;
                
                // With an item in hand, play, use and every other request become the item's
                // animation name, and this branch always returns after animating and playing the
                // sound.
                if (holding != null && !holdIt) {
                    String holding_action = holding.animationName;
                    if (how == "play") {
                        // A play request is dropped while the item's state is already true.
                        if (holding.state) return;
                        occupied = true;
                        holding.show(!knows(holding.animationName));
                        holding.use(this);
                        // Switches to the item's animation only if it isn't already the current
                        // one.
                        if (doing != holding_action) {
                            action = holding_action; how = holding_action;
                        }
                    }
                    else if (how == "use") {
                        occupied = true;
                        Object heldObject = holding.GetComponent<Object>();
                        if (heldObject != null) {
                            if (doing != holding_action) {
                                heldObject.use(this);
                                this.hold(heldObject);
                                action = holding_action; how = holding_action;
                            }
                            // Each float power with a positive x raises the character: for x = 2,
                            // lift becomes 2 and goUp makes FixedUpdate move the character toward
                            // y = 2.
                            foreach (Object.Power power in heldObject.powers)
                            {
                                if (power.name == "float")
                                {
                                    if (power.value.x > 0)
                                    {
                                        Debug.Log("GOFLOAT");
                                        lift = power.value.x;
                                        target.y = y + lift;
                                        goUp = true;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        // Any other request while holding is replaced by the item's animation, and
                        // action is cleared, so Animate receives null.
                        if (how != holding.animationName)
                            how = holding.animationName;
                        action = null;
                    }
                    holding.FollowHolder();
                    _doing = how;
                    Animate(action);
                    MakeSound(how,quiet:quiet,bypass:bypass);
                    return;
                    
                } else {
                    // Without an item the request itself becomes the action; most listed names
                    // mark the character occupied, angry does not, and unlisted names leave
                    // occupied unchanged.
                    action = how;
                    if (how == "idle") { occupied = true; }
                    else if (how == "walk") { occupied = true; }
                    else if (how == "dance") { occupied = true; }
                    else if (how == "laugh") { occupied = true; }
                    else if (how == "spook") { occupied = true; }
                    else if (how == "menace") { occupied = true; }
                    else if (how == "faint") { AnimateInSequence("faint", "ko"); occupied = true; _doing = "ko"; return; }
                    else if (how == "angry") { }
                    else if (how == "sleep") { occupied = true; }
                    else if (how == "cold") { occupied = true; }
                    else if (how.Contains("Instrument")) { occupied = true; }
                    else if (how == "zap") { occupied = true; }
                }
                
                MakeSound(how,quiet:quiet,bypass:bypass);

                _doing = how;

            }
            
            // Reached from both the free path and the occupied path; on the occupied path it
            // replays the existing action.
            Animate(action);
        }

        /// <summary>
        /// act and drop set goUp and goDown, and FixedUpdate clears them; inGround is cleared while
        /// rising and set again only on landing at -4.6.
        /// </summary>
        public bool goUp;
        public bool inGround = true;
        public bool goDown;
        public override void FixedUpdate()
        {
            if (goUp)
            {
                inGround = false;
                goDown = false;
                // Moves at most 0.05 units per physics step, and MoveTowards returns the exact
                // target once it is within that step, which lets the equality check end the rise;
                // from y = -4.6 to a lift of 2 takes 132 steps.
                if (transform.position.y <= lift)
                {
                    transform.SetPositionAndRotation(Vector2.MoveTowards(transform.position, new Vector2(transform.position.x, lift), 0.05f), Quaternion.identity);

                    if(holding != null)
                    {
                        // Also places the held item at most 0.01 from the character's position,
                        // toward a point offset horizontally by the skeleton child's x and flipped
                        // by facing.
                        holding.transform.SetPositionAndRotation(Vector2.MoveTowards(transform.position, new Vector2(holding.position.x + (facing ? -1 :1) * gameObject.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().transform.position.x, lift), 0.01f), Quaternion.identity);
                       
                    }
                    
                    if (transform.position.y == lift)
                    {
                        goUp = false;
                    }
                }
                else
                {
                    // A character already above lift stops rising without moving.
                    goUp = false;
                }
                
            }

            if (goDown)
            {
                if (transform.position.y >= -4.6f)
                {
                    transform.SetPositionAndRotation(Vector2.MoveTowards(transform.position, new Vector2(transform.position.x, -4.6f), 0.05f), Quaternion.identity);
                    // While descending the character is kept occupied, so act does nothing until
                    // landing at -4.6 frees it.
                    occupied = true;
                    if (holding != null)
                    {
                        holding.transform.SetPositionAndRotation(Vector2.MoveTowards(transform.position, new Vector2(holding.position.x + (facing ? -1 : 1) * gameObject.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().transform.position.x, lift), 0.01f), Quaternion.identity);

                    }

                    if (transform.position.y == -4.6f)
                    {
                        inGround = true;
                        goDown = false;
                        Debug.Log("false2");
                        occupied = false;
                    }
                }
                else
                {
                    // A descent that starts below the ground line ends at once and frees the
                    // character.
                    goDown = false;
                    Debug.Log("false");
                    occupied = false;
                }
            }
        }
        
        /// <summary>
        /// Releases the held item; if the item has a float power and lift is positive, any rise is
        /// replaced by a descent.
        /// </summary>
        public override void drop(bool applyToItem = true) {
            if (holding != null) {
                occupied = false;
                if (holding.type == BouType.Object) {
                    Object heldObject = holding.GetComponent<Object>();
                    foreach (Object.Power power in heldObject.powers)
                    {
                        if (power.name == "float")
                        {
                            if (lift > 0)
                            {
                                goUp = false;
                                goDown = true;
                            }
                        }
                    }
                }
                if (applyToItem)
                    holding.drop(false);
                holding = null;
            }
            // Re-animates the current action without clearing, unless the character is out of
            // health.
            if (health > 0)
                Animate(action,clear:false);
        }

        /// <summary>
        /// Drops the held item, applying the drop to the item as well, before the base removal
        /// runs.
        /// </summary>
        public override void Remove(bool instant = false) {
            drop(true);
            base.Remove(instant);
        }
    }

}
