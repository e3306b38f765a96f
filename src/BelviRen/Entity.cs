/*
 * Drives a character's animation, sound, walking and reactions, on a Spine skeleton found in its
 * children or else on a sprite under the alternative object. Actions are looked up by name in the
 * Actions dictionary, which Setup fills from the serialized actions list; several entry points
 * call Setup lazily when the dictionary is empty. act is the hub: it stops running coroutines,
 * records counts through preact, updates action, _doing and occupied, plays a sound through
 * MakeSound and hands off to Animate. The Spine Start and Complete handlers wired in Start count
 * down actTimes, free the entity, and run nextAction and the one-shot callBefore and callAfter
 * hooks, while walkX and walk move the entity through the WalkTo coroutine and actAfter queues
 * delayed calls to act.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelviRen
{
    //  Entity is a Spine thing
    public class Entity : Piece, IPointerClickHandler
    {
        /// <summary>
        /// Arguments for one deferred act call; actAfter queues it and FutureActor replays it after
        /// delay seconds.
        /// </summary>
        public class FutureAction
        {
            public float delay;
            public string how;
            public int times;
            public bool bypass;
            public bool track;
        }

        /// <summary>
        /// One named action: the Spine animation name to play, the sprite used in sprite mode, and
        /// a sound with its volume. last holds the Time.time of the sound's last play, with -1
        /// meaning never, and MakeSound compares it with interval to throttle repeats.
        /// </summary>
        [Serializable]
        public class EntityAction
        {
            public string name;
            public string animation;
            public AudioClip sound;
            public Sprite sprite;
            public float volume = 1f;
            public float interval = 5f;
            public float last = -1f;
        }

        /// <summary>
        /// A per-item offset; getOffset finds it by matching title.
        /// </summary>
        [Serializable]
        public class ItemOffset
        {
            public string title;
            public Vector2 offset;
        }


        //  List of animations for this entity
        public List<EntityAction> actions = new List<EntityAction>();
        //  Alternative setting of actions
        public Dictionary<string, EntityAction> Actions = new Dictionary<string, EntityAction>();

        // Entity can produce a sound
        protected AudioSource voice;

        //  If there is no spine animation, there might be an alternative
        //  such as sprites, which also has _actions along with spine animations
        public GameObject alternative;

        /// <summary>
        /// Seconds that SpriteReactionEnd waits before putting the idle sprite back.
        /// </summary>
        public float spriteDuration = 1f;

        public float speed; //  movement speed
        /// <summary>
        /// Captured from speed in Start; resetSpeed restores it after speed has been changed.
        /// </summary>
        private float baseSpeed;
        public float speedMultipiler = 1.5f;

        public void resetSpeed()
        {
            speed = baseSpeed;
        }

        public bool dancing;

        public bool walking;

        public bool reacted;

        /// <summary>
        /// occupied blocks walkX, and act leaves its state alone while it is set unless bypass is
        /// passed. It is cleared by the Complete handler, SpriteReactionEnd, arrival in WalkTo and
        /// halt.
        /// </summary>
        [SerializeField]
        public bool occupied;
        /// <summary>
        /// Set by AnimateInSequence and cleared by preact; like occupied, it blocks walkX.
        /// </summary>
        [SerializeField]
        public bool busy;
        public bool isOccupied => occupied;
        public bool hasReacted
        {
            get => reacted;
            set => reacted = value;
        }
        public bool Busy => busy;
        /// <summary>
        /// Reports occupied; the busy flag itself is read through Busy.
        /// </summary>
        public bool isBusy() => occupied;
        
        [SerializeField]
        public bool gettingAttacked = false;

        /// <summary>
        /// Action that OnTriggerEnter2D plays when two protagonists touch; touchChance is a
        /// percentage from 0 to 100.
        /// </summary>
        public string touchAction = "laugh";
        public float touchChance = 50f;

        public BoxCollider2D[] colliders;

        /// <summary>
        /// Zero by default; the getters are virtual, so a subclass can supply its own values.
        /// </summary>
        public float attackDistance = 0;
        public float attackDuration = 0;
        public virtual float getAttackDistance() => attackDistance;
        public virtual float getAttackDuration() => attackDuration;

        public int _health = 3;
        public int health
        {
            get => _health;
            // Each set enables every collected BoxCollider2D when the new value is positive and
            // disables them at zero or below, so a dead entity gets no more trigger events. Start
            // refills colliders from the children.
            set
            {
                _health = value;

                var alive = value > 0;
                foreach (var col in colliders)
                {
                    if (col != null)
                        col.enabled = alive;
                }
            }
        }

        public bool isAlive() => health > 0;

        /// <summary>
        /// Tries the first RectTransform on this object or its children (the UI size), then the
        /// first MeshRenderer's world bounds, and returns 0 when neither exists.
        /// </summary>
        public override float Width
        {
            get
            {
                var rect = GetComponentInChildren<RectTransform>();
                if (rect != null)
                    return rect.rect.width;

                var rend = GetComponentInChildren<MeshRenderer>();
                if (rend != null)
                    return rend.bounds.size.x;

                return 0;
            }
        }

        /// <summary>
        /// Uses the same lookup order as Width, on the vertical axis.
        /// </summary>
        public override float Height
        {
            get
            {
                var rect = GetComponentInChildren<RectTransform>();
                if (rect != null)
                    return rect.rect.height;

                var rend = GetComponentInChildren<MeshRenderer>();
                if (rend != null)
                    return rend.bounds.size.y;

                return 0;
            }
        }

        /// <summary>
        /// touching is true while this count is above zero; OnTriggerExit2D lowers it when a live
        /// entity leaves.
        /// </summary>
        protected int _touching = 0;
        public bool touching => _touching > 0;

        // Idle from the start, as _doing is (the constructor's act("idle") returns at once).
        public string action = "idle";

        protected int mood;
        protected string previous;

        /// <summary>
        /// Name of the counted action that preact recorded. It is set only while empty and emptied
        /// when the count reaches zero in the Complete handler, so a second counted action does not
        /// replace the first one's count.
        /// </summary>
        protected string currentAction = "";
        protected Queue<FutureAction> futureActions = new Queue<FutureAction>();
        /// <summary>
        /// Handle of the running FutureActor, or null when none runs; this lets actAfter start a
        /// single runner.
        /// </summary>
        private Coroutine futureAct;

        /// <summary>
        /// Also consumed and cleared when a counted action completes.
        /// </summary>
        public string nextAction = ""; //  Action to act after done walking

        /// <summary>
        /// Located in the children by Setup and Start; when it is null the entity runs in sprite
        /// mode through spre.
        /// </summary>
        public SkeletonAnimation skan;
        protected SkeletonGraphic skin;
        protected SpriteRenderer spre;

        /// <summary>
        /// Set by hold, which also links the item back through item.Holder; holdIt is set only for
        /// items that are not instruments.
        /// </summary>
        public Item holding;
        public bool holdIt = false;
        public float lift = 0f; //  Some entities need to hold items higher

        public Vector2 GlobalOffset = Vector2.zero;
        public List<ItemOffset> Offset = new List<ItemOffset>();
        /// <summary>
        /// Returns the offset of the first entry whose title matches. GlobalOffset is returned for
        /// a null or empty title, for no match, or when scanning throws, for example on a null
        /// list.
        /// </summary>
        public Vector2 getOffset(string title = null)
        {
            try
            {
                if (title != null && title.Length > 0)
                {
                    foreach (var entry in Offset)
                    {
                        if (entry.title == title)
                            return entry.offset;
                    }
                }
            }
            catch { }

            return GlobalOffset;
        }

        /// <summary>
        /// The action that act last applied. act ignores a repeat of it without bypass, and Animate
        /// replays it when the action field is null.
        /// </summary>
        protected string _doing = "idle";
        public string doing => _doing;

        /// <summary>
        /// Remaining plays of a counted action. 0 means loop, which the Start handler turns into
        /// skan.loop; Complete events count it down.
        /// </summary>
        protected int actTimes = 0;

        /// <summary>
        /// One-shot hooks. callBefore runs when an animation starts or a sprite reaction begins,
        /// and callAfter runs when a counted action finishes or the sprite reaction ends; each is
        /// set to null after it runs, and its bool result is not read.
        /// </summary>
        public Func<bool> callBefore;
        public Func<bool> callAfter;

        /// <summary>
        /// Set from preact's track argument; while it is on, animation starts set animating and the
        /// end of a counted action clears it.
        /// </summary>
        protected bool trackAnimation = false;
        protected bool animating = false;
        public bool isAnimating => animating;

        /// <summary>
        /// Update starts LaughAgain once per reaction: a goes to 1 when the coroutine starts and
        /// back to 0, together with reacted, ten seconds later.
        /// </summary>
        public int a;

        public override bool isEntity
        {
            get => true;
        }

        /// <summary>
        /// Actions is already a non-null dictionary from its field initializer when this runs, so
        /// the Setup branch is passed over and the dictionary is filled later by Start or by the
        /// lazy calls.
        /// </summary>
        public Entity()
        {
            if (Actions == null)
                Setup(actions);

            act("idle", 0);
        }

        /// <summary>
        /// Adds each listed action under its name, after optionally clearing the dictionary; for a
        /// duplicate name the first entry wins. It also looks up skan if it is still unset.
        /// </summary>
        public void Setup(List<EntityAction> actions, bool clear = false, [CallerMemberName] string callerName = "")
        {
            //  One can turn off the Spine components (which might take a while for 
            //  playing the animation), and still play a sprite, 
            //  which could have been previously stored in the actions

            if (clear)
                Actions.Clear();

            foreach (var action in actions)
            {
                if (!Actions.ContainsKey(action.name))
                    Actions.Add(action.name, action);
            }

            if (skan == null)
                skan = GetComponentInChildren<SkeletonAnimation>();
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper one, so the roll is 0 to 99. A threshold
        /// of 50 passes for 50 of the 100 values, 0 never passes and 100 always does.
        /// </summary>
        bool ShouldI(float threshold)
        {
            return UnityEngine.Random.Range(0, 100) < threshold;
        }

        /// <summary>
        /// Fills Actions, records baseSpeed, adds the AudioSource used by MakeSound, locates the
        /// Spine, sprite and collider components and wires the Spine events. Colliders found here
        /// replace any set in the inspector.
        /// </summary>
        public override void Start()
        {
            if (Actions.Count < 1)
                Setup(actions);

            baseSpeed = speed;

            voice = gameObject.AddComponent<AudioSource>();

            skan = GetComponentInChildren<SkeletonAnimation>();
            spre = alternative == null ? null : alternative.GetComponentInChildren<SpriteRenderer>();
            colliders = GetComponentsInChildren<BoxCollider2D>();

            if (skan != null)
            {

                // On each animation start: reset the time scale, loop only when no count is
                // pending (actTimes 0), mark animating when tracking, and fire callBefore once.
                skan.state.Start += (te) =>
                {
                    skan.AnimationState.TimeScale = 1f;
                    skan.loop = actTimes == 0;

                    if (trackAnimation)
                        animating = true;

                    if (callBefore != null)
                    {
                        callBefore();
                        callBefore = null;
                    }
                };

                // On each completed loop of a counted action, count down; at zero, return to idle,
                // free the entity, run nextAction and then fire callAfter once. Example:
                // act("laugh", 2) sets actTimes to 2, the first Complete leaves 1 and the second
                // reaches 0. With no count, each completion just clears occupied.
                skan.state.Complete += (e) =>
                {
                    if (actTimes > 0)
                    {
                        actTimes--;
                        if (actTimes == 0)
                        {
                            if (trackAnimation)
                                animating = false;

                            action = "idle";
                            occupied = false;
                            currentAction = "";

                            if (nextAction.Length > 0)
                            {
                                act(nextAction);
                                nextAction = "";
                            }

                            if (callAfter != null)
                            {
                                callAfter();
                                callAfter = null;
                            }
                        }
                    }
                    else
                    {
                        occupied = false;
                    }
                };

            }
        }

        /// <summary>
        /// Once a reaction sets reacted, start a single LaughAgain and raise a, so later frames
        /// start no other until it resets.
        /// </summary>
        public void Update()
        {
            if(a == 0 && reacted) 
            {
                StartCoroutine(LaughAgain());
                a++;
            }
        }

        /// <summary>
        /// Plays the named actions one after another on track 0. The first replaces the current
        /// animation, the rest are queued with no delay, and only the last one loops. Without
        /// Spine, only the last name's sound and sprite are used. Queued names missing from Actions
        /// are skipped, but the first name must be present because it is looked up without a guard.
        /// </summary>
        public void AnimateInSequence(params string[] sequence)
        {
            if (sequence == null || sequence.Length < 1)
                return;

            if (skan == null)
            {
                if (spre == null)
                    return;

                MakeSound(sequence[sequence.Length - 1]);
                Animate(sequence[sequence.Length - 1]);
                return;
            }

            skan.state.SetAnimation(0, Actions[sequence[0]].animation, false);

            for (var i = 1; i < sequence.Length; i++)
            {
                try
                {
                    skan.loop = true;
                    skan.state.AddAnimation(0, Actions[sequence[i]].animation, i == sequence.Length - 1, 0f);

                    Debug.Log($"{gameObject.name} --- {Actions[sequence[i]].name}");
                    // busy stays set until the next preact call, and walkX is refused until then.
                    busy = true;
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Ten seconds after a reaction, lets the entity react again.
        /// </summary>
        IEnumerator LaughAgain()
        {
            yield return new WaitForSeconds(10);
            reacted = false;
            a = 0;
        }

        /// <summary>
        /// Timed end of a sprite-mode reaction: it fires callBefore at once, leaves the action's
        /// sprite up for spriteDuration seconds, then restores the idle sprite, frees the entity
        /// and fires callAfter. It is started by name so that the
        /// StopCoroutine("SpriteReactionEnd") calls can cancel it, and it needs an idle entry in
        /// Actions.
        /// </summary>
        IEnumerator SpriteReactionEnd()
        {
            if (callBefore != null)
            {
                callBefore();
                callBefore = null;
            }

            yield return new WaitForSeconds(spriteDuration);
            occupied = false;
            spre.sprite = Actions["idle"].sprite;

            if (callAfter != null)
            {
                callAfter();
                callAfter = null;
            }

            yield return null;
        }

        /// <summary>
        /// Shows an action on whichever renderer exists. In Spine mode the name is looked up in
        /// Actions first, then tried as a raw Spine animation name, then replaced by idle. In
        /// sprite mode it picks the action's sprite, else the idle sprite. Exceptions in the normal
        /// path are swallowed.
        /// </summary>
        protected virtual void Animate(string action = null, bool clear = true, [CallerMemberName] string callerName = "", [CallerFilePath] string path = "", [CallerLineNumber] int number = 0)
        {
            if (Actions.Count < 1)
                Setup(actions);

            var spineMode = skan != null;
            var spriteMode = alternative != null;

            // Tests the action field, not the parameter: a null field means restoring the doing
            // state, with Spine shown and the sprite hidden.
            if (this.action == null)
            {
                try
                {
                    if (spineMode)
                    {
                        if (spre != null && spre.gameObject.activeSelf)
                        {
                            spre.sprite = null;
                            spre.gameObject.SetActive(false);
                            // StopCoroutine by name cancels only coroutines started by name, as
                            // SpriteReactionEnd is.
                            StopCoroutine("SpriteReactionEnd");
                        }

                        skan.gameObject.SetActive(true);

                        if (Actions.ContainsKey(doing))
                            skan.AnimationState.SetAnimation(0, Actions[doing].animation, true);
                        else if (doing != null)
                            skan.AnimationState.SetAnimation(0, doing, true);
                        else
                            skan.AnimationState.SetAnimation(0, "idle", true);
                    }
                }
                catch
                {
                    // If restoring through Spine throws, the sprite object is shown instead, when
                    // one exists.
                    if (spriteMode)
                    {
                        try
                        {
                            spre.gameObject.SetActive(true);
                            skan.gameObject.SetActive(false);

                            if (Actions.ContainsKey(doing))
                                spre.sprite = Actions[doing].sprite;
                            else if (Actions.ContainsKey("idle"))
                                spre.sprite = Actions["idle"].sprite;
                            else
                                spre.sprite = null;
                        }
                        catch
                        {
                            spre.sprite = null;
                        }

                        if (!clear)
                            StartCoroutine("SpriteReactionEnd");
                    }
                }

                return;
            }

            try
            {
                if (spineMode)
                {
                    // The walk action loops.
                    if(this.action == "walk")
                        skan.loop = true;

                    if (spre != null)
                    {
                        spre.sprite = null;
                        StopCoroutine("SpriteReactionEnd");
                    }

                    // Every branch sets the animation looping; a counted action ends when the
                    // Complete handler counts actTimes down, not when the animation stops.
                    if (Actions.ContainsKey(action))
                    {
                        skan.loop = true;
                        skan.AnimationState.SetAnimation(0, Actions[action].animation, true);
                        skan.loop = true;
                    }
                    else if (action != null)
                    {
                        skan.loop = true;
                        skan.AnimationState.SetAnimation(0, action, true);
                        skan.loop = true;
                    }
                    else
                    {
                        skan.AnimationState.SetAnimation(0, "idle", true);
                    }
                }
                else if (spriteMode)
                {
                    // Falls back to the idle sprite, then to no sprite.
                    if (Actions.ContainsKey(action))
                        spre.sprite = Actions[action].sprite;
                    else if (Actions.ContainsKey("idle"))
                        spre.sprite = Actions["idle"].sprite;
                    else
                        spre.sprite = null;

                    print("ere");

                    // clear defaults to true, and act, drop, halt and AnimateInSequence all use
                    // that default, so the timed revert runs only for callers that pass false.
                    if (!clear)
                        StartCoroutine("SpriteReactionEnd");
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Plays an action once to completion. It clears the queued future actions, presets a
        /// single play and forces act through with bypass, so the Complete handler returns to idle
        /// after one loop. actTimes is preset because preact records a count only when
        /// currentAction is empty.
        /// </summary>
        public virtual void AnimateSpecial(string action = null) //  Complete the animation
        {
            Debug.Log("AnimateSpecial " + action);

            stopAllActions();

            occupied = true;
            actTimes = 1;

            act(action, 1, true);
        }

        /// <summary>
        /// Started by name from walkX and walk, so that act and halt can stop it with
        /// StopCoroutine("WalkTo"). Each frame it steps at most speed times deltaTime toward target
        /// and drags any held item along.
        /// </summary>
        protected IEnumerator WalkTo()
        {
            this.walking = true;

            //  Position at the moment...
            var currentPos = this.transform.position;
            Vector2 position = new Vector2(currentPos.x, currentPos.y);
            Vector2 target = new Vector2(this.target.x, this.target.y);

            float totalDistance = (position - target).sqrMagnitude;

            float distance = totalDistance;
            // Squared distance avoids a square root; 0.01 squared is a distance of 0.1 units, so
            // the walk ends once within 0.1 units of the target.
            while (distance > .01f)
            {
                //  Move toward the direction
                position = Vector2.MoveTowards(position, target, speed * Time.deltaTime);
                transform.SetPositionAndRotation(position, Quaternion.identity);

                if (holding != null)
                    holding.FollowHolder();

                //  Get distance for the walk
                distance = (position - target).sqrMagnitude;
                yield return null;
            }

            // Arriving frees the entity and runs any pending nextAction, or else goes idle.
            occupied = false;
            var next = nextAction.Length > 0;
            if (next)
            {
                act(nextAction);
                nextAction = "";
            }

            Turn(x > 1);

            if (holding != null)
                holding.FollowHolder();

            walking = false;
            if (!next)
                act("idle");

            yield return null;
        }

        /// <summary>
        /// Stops in place and returns to idle; it does nothing without a Spine or sprite renderer,
        /// or when health is below 1. Setting target to the current position and stopping WalkTo
        /// ends movement, and ClearState empties the Spine tracks so that the following act starts
        /// fresh.
        /// </summary>
        public virtual void halt(string action = "idle", [CallerMemberName] string callerName = "", [CallerLineNumber] int number = 0)
        {
            if ((skan == null && alternative == null) || health < 1)
                return;

            if (Actions.Count < 1)
                Setup(actions);

            target = transform.position;
            walking = false;

            StopCoroutine("WalkTo");

            occupied = false;

            if (skan != null)
                skan.ClearState();

            this.action = "idle";
            // act skips an action already being done, which left an idle entity with no animation
            // (the state is cleared above): a holder takes its item's animation, the others idle.
            if (holding != null && doing == this.action)
                _doing = "";
            act(this.action, 0, true);
            if (skan != null && skan.AnimationState.GetCurrent(0) == null)
                Animate(doing);

            // Only an item not yet linked to this holder is taken again: holding it again would
            // silence a playing instrument (Instrument.hold stops it).
            if (holding != null && holding.Holder != this)
                holding.hold(this);
        }

        /// <summary>
        /// Walks horizontally to x at the current height and is refused while occupied or busy.
        /// Because act("walk") sets occupied, further calls are refused until WalkTo arrives or
        /// halt runs.
        /// </summary>
        public void walkX(float x = 0)
        {
            if (Actions.Count < 1)
                Setup(actions);

            if (occupied || busy)
                return;

            Vector3 pos = transform.position;

            if (speed > 0)
            {
                if (skan != null)
                    skan.loop = true;
                // act("walk") stops WalkTo, so it must come before WalkTo is started.
                act("walk");
                if (skan != null)
                    skan.loop = true;
            }

            // With speed 0 there is no walking: the walk animation above is skipped and the
            // position jumps between two puff calls.
            if (speed == 0)
            {
                puff(false);
                pos.x = x;
                transform.SetPositionAndRotation(pos, Quaternion.identity);

                if (holding != null)
                    holding.FollowHolder();

                puff(true);
            }
            else
            {
                StopCoroutine("WalkTo");

                // Only x changes; y stays at the current height.
                target = transform.position;
                target.x = x;


                Turn(target.x < this.x);

                if (holding != null)
                    holding.FollowHolder();

                walking = true;
                StartCoroutine("WalkTo");
            }
        }

        /// <summary>
        /// Refuses to move while holding an item. Unlike walkX it does not check occupied or busy.
        /// In the moving case only target.x is updated, so y keeps whatever target already held,
        /// while the jump case uses both x and y.
        /// </summary>
        public void walk(float x = 0, float y = 0)
        {
            if (holding != null)
                return;

            if (speed > 0)
                act("walk");

            if (speed == 0)
            {
                walking = false;
                puff(false);
                transform.SetPositionAndRotation(new Vector2(x, y), Quaternion.identity);

                if (holding != null)
                    holding.FollowHolder();

                puff(true);
            }
            else
            {
                StopCoroutine("WalkTo");
                target.x = x;

                Turn(target.x < transform.position.x);

                walking = true;
                StartCoroutine("WalkTo");
            }

            if (holding != null)
                holding.FollowHolder();
        }

        public bool isWalking
        {
            get => walking;
        }

        /// <summary>
        /// Takes an item only when empty-handed; an instrument is linked to its holder but leaves
        /// holdIt false.
        /// </summary>
        public void hold(Item item)
        {
            if (item == null || holding != null)
                return;

            holding = item;
            item.Holder = this;

            if (item.type != BouType.Instrument)
                holdIt = true;
        }

        /// <summary>
        /// With applyToItem it calls the item's drop with false; passing false here skips that
        /// call. The idle animation plays in both cases, even when nothing was held.
        /// </summary>
        public virtual void drop(bool applyToItem = true)
        {
            Debug.Log("---------------------");
            if (holding != null)
            {
                if (applyToItem)
                    holding.drop(false);

                holding = null;
                holdIt = false;
            }

            Animate("idle");
        }

        /// <summary>
        /// Waits 1/speed seconds per beat while dancing; with speed 0 the wait is infinite. The
        /// method is virtual, so a subclass can add the dance steps.
        /// </summary>
        protected virtual IEnumerator Dance()
        {
            while (dancing)
                yield return new WaitForSeconds(1 / speed);
        }

        /// <summary>
        /// Started by name so that act can stop it. dance(false) only clears the flag, which ends
        /// the loop at its next beat.
        /// </summary>
        public virtual void dance(bool dance = true)
        {
            dancing = dance;
            if (dancing)
                StartCoroutine("Dance");
        }

        /// <summary>
        /// Prepares state for act. It records a positive times as the pending count only when no
        /// counted action is active, resets animating and busy, and sets tracking from track. It
        /// returns true for a negative times, a result act does not read.
        /// </summary>
        public bool preact(string how, int times = -1, bool track = false)
        {
            if (times > 0)
            {
                if (currentAction.Length == 0)
                {
                    currentAction = how;
                    actTimes = times;

                    // A newly counted action starts unoccupied, so act applies it.
                    occupied = false;
                }
            }

            animating = false;
            // A new action ends the busy that AnimateInSequence set for the sequence before it.
            busy = false;

            if (track)
                trackAnimation = true;
            else
                trackAnimation = false;

            return times < 0;
        }

        /// <summary>
        /// Runs the queued actions in order, each after its own delay counted from the previous
        /// one, so delays add up: actAfter(1, ...) and actAfter(2, ...) queued together fire at 1 s
        /// and 3 s. It clears futureAct when the queue empties, so the next actAfter starts a new
        /// runner.
        /// </summary>
        protected IEnumerator FutureActor()
        {
            while (futureActions.Count > 0)
            {
                FutureAction fa = futureActions.Dequeue();

                yield return new WaitForSeconds(fa.delay);
                act(fa.how, fa.times, fa.bypass, fa.track);
            }

            futureAct = null;

            yield return null;
        }

        /// <summary>
        /// Drops the queued actions; one already waiting out its delay still fires.
        /// </summary>
        public void stopAllActions()
        {
            futureActions.Clear();
        }

        public void actAfter(float seconds, string how, int times = 0, bool bypass = false, bool track = false)
        {
            FutureAction faction = new FutureAction
            {
                delay = seconds,
                how = how,
                times = times,
                bypass = bypass,
                track = track
            };

            futureActions.Enqueue(faction);

            if (futureAct == null)
                futureAct = StartCoroutine(FutureActor());
        }

        /// <summary>
        /// Returns the AnimationTime of the current track-0 entry when no name is given or the name
        /// matches, else of the first track playing that name, else 0. It needs skan and a
        /// non-empty track 0.
        /// </summary>
        public float actDuration(string name = null)
        {
            if (name == null || name == skan.state.GetCurrent(0).Animation.Name)
                return skan.state.GetCurrent(0).AnimationTime;

            foreach (var track in skan.state.Tracks)
            {
                if (name == track.Animation.Name)
                    return track.AnimationTime;
            }

            return 0;
        }

        /// <summary>
        /// Plays an action's clip on voice, throttled. A sound plays when the action differs from
        /// the current one, has never played, or its interval has passed since last; laugh always
        /// passes. When called from act, action already equals how, so only the last two tests
        /// apply. Example: with interval 5 and last 10, a repeat at time 12 is skipped and one at
        /// 16 plays.
        /// </summary>
        public virtual void MakeSound(string how, bool quiet = false, bool bypass = false)
        {
            if (Actions.ContainsKey(how) == false || voice == null)

            {
                Debug.Log("retornou");
                return;
            }

            bool canPlay = false;
            var act = Actions[how];

            var time = Time.time;

            if (how != action || act.last < 0 || time - act.last > act.interval)
            {
                Actions[how].last = time;
                canPlay = true;
            }
            else if (how == "laugh")
            {
                canPlay = true;
            }
            if (canPlay && act.sound != null)
            {
                if (!quiet & bypass)
                    voice.Stop();

                voice.volume = act.volume;
                voice.clip = act.sound;
                voice.Play();
            }
            else 
            {
                // A refused or silent sound still cuts the current one when bypass is set.
                if(bypass)
                    voice.Stop();
            }

        }

        /// <summary>
        /// Central state change. Without bypass, a repeat of the current _doing is ignored. It
        /// always stops the walk, dance and sprite-revert coroutines and runs preact, but only when
        /// not occupied, or with bypass, does it update action, _doing, occupied, dancing and the
        /// sound. Animate runs in both cases, so an occupied entity is redrawn with how while its
        /// state keeps the old action.
        /// </summary>
        public virtual void act(string how, int times = 0, bool bypass = false, bool track = false, bool quiet = false, [CallerMemberName] string callerName = "", [CallerLineNumber] int number = 0)
        {
            Debug.Log("WAAAAAAAAAAAAAAAAAA" + callerName + " " + number);
            if (Actions.Count < 1)
                Setup(actions);

            if (!bypass && _doing == how)
                return;

            // Stops WalkTo, Dance and SpriteReactionEnd; the FutureActor queue runner and
            // LaughAgain keep going.
            StopCoroutine("WalkTo");
            StopCoroutine("Dance");
            StopCoroutine("SpriteReactionEnd");

            preact(how, times, track);

            if (!occupied | bypass)  //  Don't interrupt
            {
                // With bypass, a repeat of doing still ends here, before Animate; halt handles
                // that case.
                if (how == doing)
                    return;

                dance(false);
                action = how;

                // walk and ObjectDown occupy the entity until something clears occupied, such as
                // arrival in WalkTo, halt or a Spine Complete event.
                if (how == "walk")
                    occupied = true;

                // Dance was stopped above, so this starts it fresh.
                if (how == "dance")
                    dance(true);

                if (how == "ObjectDown")
                    occupied = true;

                MakeSound(how, quiet,bypass);

                _doing = how;
            }

            print("howww " + how);
            Animate(how);
        }

        /// <summary>
        /// Dead entities ignore triggers. A collider with no Bou among its parents counts as a
        /// wall, which halts and turns the entity. When two protagonists touch, a roll against
        /// touchChance decides whether this one halts, plays touchAction once and stays occupied
        /// until that action's Complete event frees it; with 50, about half of the contacts react.
        /// </summary>
        public override void OnTriggerEnter2D(Collider2D collision)
        {
            if (_health < 1)
                return;

            var other = collision.GetComponentInParent<Bou>();
            if (other == null) //  Means it's a wall or something solid
            {
                halt();

                Turn(x > 0);

                if (holding != null)
                    holding.FollowHolder();

                return;
            }

            //  Now what about laughing?
            if (type == BouType.Protagonist && other.type == BouType.Protagonist && ShouldI(touchChance))
            {
                halt();
                act(touchAction, 1);
                occupied = true;
            }
        }

        /// <summary>
        /// Lowers the touch count when a live entity's collider leaves; it looks for Entity on the
        /// collider's own object only, not on its parents.
        /// </summary>
        public override void OnTriggerExit2D(Collider2D collision)
        {
            if (_health < 1)
                return;

            var entity = collision.GetComponent<Entity>();
            if (entity != null && entity.isEntity == true && entity.isAlive())
                _touching--;
        }

        /// <summary>
        /// True when the Spine skeleton data has an animation with exactly that name; false without
        /// Spine.
        /// </summary>
        public bool knows(string what)
        {
            if (skan == null)
                return false;
            else
                return skan.skeleton.Data.FindAnimation(what) != null;
        }

        /// <summary>
        /// Required by IPointerClickHandler; a click has no effect here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
        }
    }
}
