/*
 * Drives figures on a stage from a stream of detected slot ids. UpdateSlots receives the ids from
 * a serial listener or slot grid, or is cleared in manual mode. It spawns a catalog copy into a
 * BeyBou record for each new id, and removes figures whose id stays missing longer than `wait`, a
 * check that RefreshBous also runs from Update. Once figures arrive, the React coroutine ticks
 * every reactionDelay seconds: it hands the music turn between held instruments, advances each
 * Conflict through approach, attack and resolution stages, then runs DoReaction on every record.
 * The shared state is the bbs records, the conflicts list, the Instruments list with its current
 * player, the Mood component whose mood value switches behaviour, and the Total counters that
 * UpdateCount refreshes before decisions.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using AwaitExtensions;
using System.Xml.Linq;
using System.Timers;
using System;
using System.Runtime.CompilerServices;


public class Bouppeteer3 : MonoBehaviour
{
    // ANTAGONIST   SPIDER
    // ANIMAL       BIRD

    // Components
    [SerializeField] bool stageIsActive;
    public Camera mainCamera;
    public GameObject Screen;
    /// <summary>
    /// Serial listener that feeds slot ids; Awake reassigns this field from Global.serialListener
    /// on the non-manual path, so the Inspector value is only used for the first Enable call there.
    /// </summary>
    public SerialListener2 seli;
    public GameObject TouchUI;
    public GameObject slot;
    /// <summary>
    /// When set, the serial listener feeds this grid, and the grid forwards slot lists to
    /// UpdateSlots; when null, the listener calls UpdateSlots directly.
    /// </summary>
    public GridManager2 slotGrid;
    public GameObject ui;
    public Stage3 stage;

    // Changeables
    private BelviRen.Entity WhoIsPlaying;
    /// <summary>
    /// Index into Instruments of the instrument whose turn it is, -1 for none; WhoIsPlaying holds
    /// the entity carrying it, and React calls SwitchPlayer whenever instruments exist but no
    /// player is set.
    /// </summary>
    private int WhatIsPlaying = -1;
    /// <summary>
    /// Held instruments waiting for or taking a turn: added when a protagonist takes one up,
    /// removed when the instrument or its holder leaves the stage, and cleared when every slot
    /// empties.
    /// </summary>
    [SerializeField] private List<BelviRen.Instrument> Instruments = new List<BelviRen.Instrument>(); 
    /// <summary>
    /// Seconds used twice: as the interval between RefreshBous checks in Update, and as the grace
    /// period a figure may be missing from the slot list before it is removed.
    /// </summary>
    public float wait = 1;
    /// <summary>
    /// Seconds between React ticks, and also the least time between two steps of one conflict.
    /// </summary>
    public float reactionDelay = 1;
    /// <summary>
    /// Current Mood component; its mood value drives behaviour everywhere: 0 lets DoReaction run
    /// freely, 4 keeps reactions and conflicts going with laugh-once handling, and any other
    /// positive value makes figures loop the mood's animation.
    /// </summary>
    BelviRen.Mood mood;

    private string portName = "";
    /// <summary>
    /// Time.time after which Update next runs RefreshBous.
    /// </summary>
    private float nextCheck;
    
    /// <summary>
    /// Catalog entries grouped by kit number, holding only entries of version 1; filled once by
    /// CategorizeBous and read by UpdateAllProtagonistsSkinsOnLoad.
    /// </summary>
    [SerializeField] public Dictionary<int, List<BouDetails>> kitBous = new Dictionary<int,List<BouDetails>>();
    [SerializeField] List<BeyBou> bbs = new List<BeyBou>();                     // list struct: (ID, last check, corresponding Gameobject)
    [System.Serializable]public class BeyBou{public int id; public float lastSeen; public GameObject go; public BeyBou target; }

    // sharing with serial listener
    List<int> shadowSlots;

    /// <summary>
    /// Active fights; React walks a copy of this list each tick, and entries leave only through
    /// EndConflict or the EndAll methods.
    /// </summary>
    List<Conflict> conflicts = new List<Conflict>();
    /// <summary>
    /// One fight between two records. React reads stage, last and wait to decide the next step, and
    /// the attack hooks write wait and stage back.
    /// </summary>
    public class Conflict{
        /// <summary>
        /// Step of the fight run by React: 0 picks an approach point, 1 waits for the starter to
        /// arrive, 2 exchanges attacks, 3 announces the winner and ends the fight.
        /// </summary>
        public int stage;
        public BeyBou starter;
        public BeyBou match;
        public float last;  // time taken last action
        public int direction; // who attacks 1=stater, 2=match
        public bool wait; // wait for the resolution of a confrontation
        public float position; // set a target for the confrontation
    }
    // Called withing every BelviRen.Mood created
    public void ApplyMood(GameObject moo, bool interval = false, [CallerMemberName] string callerName = "", [CallerLineNumber] int number = 0)
    {
        // required whenever a mood is created on run-time
		
		
		if(moo == null) {
			// With no source object, a new Mood component is added to this object and becomes
			// current; its interval value then chooses between a plain broadcast with an empty
			// animation and a special animation.
			moo = this.gameObject;
			mood = moo.AddComponent<BelviRen.Mood>();	
            
			if(mood.interval == 0) 
            {
                EveryoneMood("");
            }
            else 
            {
                EveryoneSpecial(mood.animation);
            }
            return;
		}
		
        
        // The given object's Mood becomes current; it is read without a null check, so the object
        // is expected to carry a Mood.
        BelviRen.Mood m = moo.GetComponent<BelviRen.Mood>();
        mood = m;
        // Running fights end first: mood 4 goes through EndAllAndNotLook, any other mood through
        // EndAllConflicts, and with default arguments both drop every conflict and clear both
        // targets.
        if(conflicts.Count > 0) { if(m.mood != 4) { EndAllConflicts(); } else { EndAllAndNotLook(); } }
        // Moods 0 and 4 broadcast nothing and leave behaviour to DoReaction; any other mood is
        // pushed to every figure, as a special animation when interval is requested.
        if(m.mood == 0 || m.mood == 4) { return; }
        if(interval)
            {
                EveryoneSpecial(m.animation); 
            } 
        else
        {
            EveryoneMood(m.animation);
        }
    }
    public void Awake()
    {
        //create shadowSlots if it wasn't already; this will get the new slots from the seri menu
        if(shadowSlots == null)
        {
            // UpdateSlots may already have created the list if the listener called it before
            // Awake, so it is only created when missing.
            shadowSlots = new List<int>();
        }
        // Attaches a default Mood, so mood is set before any ApplyMood call or React tick reads
        // it.
        mood = this.gameObject.AddComponent<BelviRen.Mood>();
        mainCamera.backgroundColor = BelviRen.Colors.main;

        bbs.Clear();
        // Manual mode turns the serial path off, clears all slots through UpdateSlots with no ids,
        // shows the touch UI instead of Screen and skips every later step, including catalog
        // grouping and skin updates.
        if(BelviRen.Settings.isManual) { seli.gameObject.SetActive(false); UpdateSlots(0, null, null); if(seli != null) { seli.Stop(); } TouchUI.SetActive(true); Screen.SetActive(false); return; }
        // Registers UpdateSlots with the serialized listener before the field is swapped for the
        // global listener below.
        seli.Enable(UpdateSlots);
        seli.gameObject.SetActive(true);

        
        portName = BelviRen.Settings.portName;
        // From here the global listener is used, and it is enabled with the port from Settings.
        seli = Global.serialListener;
        if(seli != null)
        {
            seli.gameObject.SetActive(true);
            if(slotGrid == null)
            {
                seli.Enable(UpdateSlots, true, BelviRen.Settings.portName);
            }
            else
            {
                // With a grid, raw listener data goes to the grid's UpdateGrid, and the grid gets
                // the listener as input plus UpdateSlots as its own callback, so ids reach this
                // class through the grid.
                seli.Enable(slotGrid.UpdateGrid, true, BelviRen.Settings.portName);
                slotGrid.input = seli;

                slotGrid.Enable(UpdateSlots, true, BelviRen.Settings.portName);
            }
        }
        
        
        // Hides the touch UI children with these four names, so only the rest of the touch UI
        // stays visible on the serial path.
        foreach (Transform child in TouchUI.transform)
        {
            
            if(child.name == "Bous" || child.name == "Kit" || child.name == "Kits" || child.name == "WeatherKits")
            {
                child.gameObject.SetActive(false);
            }
        }
        Screen.SetActive(false);
        // Drops a first kit named Weather from the catalog's kit list before the skin update walks
        // that list by index.
        if(CatalogManager.kitList[0].name == "Weather") CatalogManager.kitList.RemoveAt(0); // Duplicable, nor needed. 
        // CategorizeBous must run first: UpdateAllProtagonistsSkinsOnLoad reads kitBous, which
        // stays empty until then.
        CategorizeBous();
        UpdateAllProtagonistsSkinsOnLoad();
    }
    /// <summary>
    /// Groups the catalog by kit number into kitBous, so each kit gets a key even when it has no
    /// version 1 entries, and only version 1 entries are stored.
    /// </summary>
    void CategorizeBous()
    {
        var list = CatalogManager.list;
        // An empty or missing catalog is logged as an error and leaves kitBous unchanged.
        if(list == null || list.Count < 1) {Debug.LogError("Error@TouchInput.CategorizeBous: CatalogManager is empty!"); return;}
        foreach (var item in list)
        {
            if(!kitBous.ContainsKey(item.kit)) kitBous.Add(item.kit, new List<BouDetails>());
            if(item.version == 1) kitBous[item.kit].Add(item);
        }
    }
    /// <summary>
    /// For kit list position i, reads kitBous key i+1 and passes the ids of its entries at indexes
    /// 3 and 4, with the kit name, to the catalog's skin update; kit numbers in kitBous are
    /// therefore taken to start at 1.
    /// </summary>
    public void UpdateAllProtagonistsSkinsOnLoad()
    {
        for (int i = 0; i < CatalogManager.kitList.Count; i++)
        {
            var kit = CatalogManager.kitList[i].name;
            Global.Catalog.UpdateProtagonistSkin(kitBous[i+1][3].id, kit);
            Global.Catalog.UpdateProtagonistSkin(kitBous[i+1][4].id, kit);
        }
    }

    /// <summary>
    /// Returns the first record whose figure is go, skipping the except record and records without
    /// a figure; null when none matches.
    /// </summary>
    private BeyBou FindBeyBou(GameObject go, BeyBou except = null)
    {
        foreach (var beyBou in bbs)
        {
            if(beyBou == except) continue;
            if(beyBou == null) continue;
            if(beyBou.go == null) continue;
            if(beyBou.go == go) 
            {
                return beyBou; 
            }
        }
        return null;
    }
    /// <summary>
    /// Opens a fight between two records: both targets point at each other, both figures look at
    /// each other, and the new conflict starts at stage 0.
    /// </summary>
    private void StartConflict(BeyBou who, BeyBou against)
    {
        if(who == null || against == null) return;
        // Figures with the same name never fight, which also stops a record from fighting itself.
        if(who.go.name == against.go.name) return;
        print("Fight: " + who.go.name + " vs " + against.go.name);
        Conflict c = new Conflict();
        // last of 0 lets React handle the fight on its next tick once Time.time is at least
        // reactionDelay, since it compares Time.time - last with that delay.
        c.last = 0;
        c.stage = 0;
        c.starter = who;
        c.match = against; 

        who.target = against;
        against.target = who;
        
        BelviRen.Entity st = who.go.GetComponent<BelviRen.Entity>();
        BelviRen.Entity ve = against.go.GetComponent<BelviRen.Entity>();

        st.lookAt(ve);
        ve.lookAt(st);

        conflicts.Add(c);

    }
    /// <summary>
    /// Finds the fights a figure takes part in by comparing Bou components on both sides; the
    /// overload below compares records instead.
    /// </summary>
    private Conflict[] InConflicts(BelviRen.Bou participant)
    {
        var list = new List<Conflict>();
        // Works on a copy, so callers can end the returned fights while the live list changes.
        foreach (var c in conflicts.ToArray())
        {
            var s = c.starter.go.GetComponent<BelviRen.Bou>();
            var m = c.match.go.GetComponent<BelviRen.Bou>();

            if(s == participant || m == participant)
            {
                list.Add(c);
            }
        }
        return list.ToArray();
    }
    private Conflict[] InConflicts(BeyBou participant)
    {
        var list = new List<Conflict>();
        foreach (var c in conflicts.ToArray())
        {
            if(c.starter == participant || c.match == participant)
            {
                list.Add(c);
            }
        }
        return list.ToArray();
    }
    /// <summary>
    /// Ends every fight the figure is in; the results are gathered first, so removing them during
    /// the loop is fine.
    /// </summary>
    private void EndConflicts(BelviRen.Bou participant)
    {
        foreach (var c in InConflicts(participant))
        {
            EndConflict(c);
        }
    }
    private void EndConflicts(BeyBou participant)
    {
        foreach (var c in InConflicts(participant))
        {
            EndConflict(c);
        }
    }
    /// <summary>
    /// Closes one fight. When unconscious is false, fighters below health 1 are set back to 1;
    /// callers pass true when a side should stay down.
    /// </summary>
    private void EndConflict(Conflict which, bool unconscious = false)
    {
        // Marks the fight as ended, so React skips it if the same object is still in its copy of
        // the list this tick.
        which.last = -1;
        BelviRen.Entity st = which.starter.go.GetComponent<BelviRen.Entity>();
        BelviRen.Entity ve = which.match.go.GetComponent<BelviRen.Entity>();

        ve.gettingAttacked = false;
        st.callBefore = null;
        // The match may since have been drawn into another fight, so its hook and target are
        // cleared only while it still targets this starter.
        var matchTargetsStarter = which.match.target == which.starter;
        if(matchTargetsStarter){ ve.callBefore = null; }
        if(!unconscious)
        {
            // make sure they're awake again
            if(st.health < 1) { st.health = 1; }
            if(ve.health < 1) { ve.health = 1; }
            
        }

        
        which.starter.target = null;
        if(matchTargetsStarter) { which.match.target = null; }

        
        
        // Removal from the list comes last, after both figures have been reset.
        conflicts.Remove(which);
    }
    /// <summary>
    /// Ends fights involving the given type, or all fights for None. Fights whose figure was
    /// destroyed are dropped without any reset.
    /// </summary>
    private void EndAllConflicts(BelviRen.BouType against = BelviRen.BouType.None, bool findNewTargets = false)
    {

        var t = conflicts.ToArray();

        foreach (var c in t)
        {
            // A destroyed side leaves the record's go null, and GetComponent below would then
            // fail, so such fights are only removed.
            if(c.starter.go == null || c.match.go == null)
            {
                this.conflicts.Remove(c);
                continue;
            }
            
            var s = c.starter.go.GetComponent<BelviRen.Bou>();
            var m = c.match.go.GetComponent<BelviRen.Bou>();
            
            MonoBehaviour.print("Ending conflict: " + s + " x " + against.ToString());

            // Only conflicts involving the given type are removed, or all of them for None; with
            // findNewTargets a freed starter searches for a new target (again below if it found none).
            if(against == BelviRen.BouType.None || s.type == against || m.type == against) { c.starter.target = null; c.match.target = null; this.conflicts.Remove(c); }    
            if(findNewTargets && c.starter.target == null) SearchAndEngage(c.starter);
            
            if(findNewTargets && c.starter.target == null) 
            {
                MonoBehaviour.print("serach and angage: " + c.starter.target);
                SearchAndEngage(c.starter);
            }
             
        }
    }
    /// <summary>
    /// Same filtering as EndAllConflicts, but starters never search for a new target afterwards.
    /// </summary>
    private void EndAllAndNotLook(BelviRen.BouType against = BelviRen.BouType.None, bool findNewTargets = false)
    {

        var t = conflicts.ToArray();

        foreach (var c in t)
        {
            if(c.starter.go == null || c.match.go == null)
            {
                this.conflicts.Remove(c);
                continue;
            }
            
            var s = c.starter.go.GetComponent<BelviRen.Bou>();
            var m = c.match.go.GetComponent<BelviRen.Bou>();
            
            MonoBehaviour.print("Ending conflict: " + s + " x " + against.ToString());

            if(against == BelviRen.BouType.None || s.type == against || m.type == against)
            {
                c.starter.target = null; 
                c.match.target = null; 

                this.conflicts.Remove(c);
                continue;
            }      
             
        }
   
    }

    
    /// <summary>
    /// Reuses the first record that has id 0 or no figure, clearing it and stamping lastSeen with
    /// the current time; when none is free, a new record is appended. The caller fills in id and
    /// go.
    /// </summary>
    public BeyBou GetFreeBeyBou()
    {
        BeyBou ret = null;
        for(int i = 0; i < bbs.Count; i ++)
        {
            ret = bbs[i];
            if(ret.id == 0 || ret.go == null)
            {
                ret.id = 0;
                ret.go = null;
                ret.lastSeen = Time.time;
                return ret;
            }
        }
        // if no free bouBey found, create a new one
        ret = new BeyBou();
        ret.id = 0;
        ret.lastSeen = Time.time;
        ret.go = null;
        // add to list
        bbs.Add(ret);
        return ret;

    }
    
    /// <summary>
    /// Removes figures whose id has been missing from shadowSlots for longer than wait. It runs
    /// every wait seconds from Update, so it covers removals even when the listener sends no new
    /// slot list.
    /// </summary>
    public void RefreshBous()
    {
        var now = Time.time;
        if(shadowSlots == null)
        {
            shadowSlots = new List<int>();
        }
        // Holds the lock while reading the shared id list, because UpdateSlots replaces that list
        // under the same lock.
        lock(shadowSlots)
        {
            foreach (BeyBou bb in bbs)
            {
                if(bb == null) continue;
                if(bb.id == 0) continue;
                if(bb.go == null) continue;

                // if it's found between the occupied slots, note that it's been seen
                if(shadowSlots.IndexOf(bb.id) >= 0)
                {
                    bb.lastSeen = Time.time;
                    continue;
                }
                // if it's not been seen in the occupied alots, check the time it have been not seen
                if(bb.lastSeen + wait < now)
                {
                    // Example: with wait 1, a figure last seen at 10.0 is removed on the first
                    // check after 11.0, such as one at 11.2.
                    BelviRen.Bou oldBou = bb.go.GetComponent<BelviRen.Bou>();
                    if(oldBou == null) { continue;}
                    var title = oldBou.title;

                    // An unlocked held item is taken from its holder and hidden; if it is an
                    // instrument it stops playing and leaves the turn list, and the music state
                    // resets when the list empties.
                    if(oldBou.isItem)
                    {

                        BelviRen.Item item = bb.go.GetComponent<BelviRen.Item>();

                        if(item != null && item.Holder != null && !item.Locked)
                        {
                            BelviRen.Entity h = item.Holder.GetComponent<BelviRen.Entity>();
                            if(h != null)
                            {
                                h.drop();
                                item.show(false);
                            }
                            

                            // The instrument component is read from the departing item itself.
                            BelviRen.Instrument instr = item.GetComponent<BelviRen.Instrument>();  
                            Debug.Log("added instr");
                            if(instr != null)
                            {
                                if(instr.isPlaying) {instr.play(false);}
                                this.Instruments.Remove(instr);
                                if(this.Instruments.Count == 0) { this.WhoIsPlaying = null; EveryoneStop(); }
                            }
                            
                            // A departing Object item also sends its holder back to idle.
                            if(item.GetComponent<BelviRen.Object>() != null)
                            {
                                h.act("idle");
                            }
                        }
                        else if(item != null && item.Holder == null && !item.Locked)
                        {
                            var h = item.Holder != null ? item.Holder.GetComponent<BelviRen.Entity>() : null;
                            if(h != null)
                            {
                                h.drop();
                                item.show(false);
                            }
                            

                            // An unheld instrument is also stopped and taken out of the turn list;
                            // an empty list clears the player and stops everyone.
                            BelviRen.Instrument instr = item.GetComponent<BelviRen.Instrument>(); 
                            
                            if(instr != null)
                            {
                                if(instr.isPlaying) {instr.play(false);}
                                this.Instruments.Remove(instr);
                                int n = this.Instruments.Count;
                                Debug.Log("Remove: " + instr + "left: " + n);
                                if(n == 0) { this.WhoIsPlaying = null; EveryoneStop(); }
                            }
                            
                        }


                    }
                    else if(oldBou.isEntity)
                    {
                        // End conflicts if the item is in one
                        EndConflicts(bb);

                        // A departing protagonist gives up any held instrument, and if it was the
                        // current player, a random remaining instrument index is chosen, or -1
                        // when none remain.
                        if(oldBou.type == BelviRen.BouType.Protagonist)
                        {
                            // remove curiosities of the starter, if any
                            BelviRen.Entity ent = oldBou.GetComponent<BelviRen.Entity>();

                            if(ent != null) 
                            {
                                var it = ent.holding;

                                if(it != null )
                                {
                                    BelviRen.Instrument instr = it.GetComponent<BelviRen.Instrument>();  
                                    if(instr != null)
                                    {
                                        this.Instruments.Remove(instr);
                                        // The departing player's turn goes to another instrument.
                                        if(ent == WhoIsPlaying) 
                                        { 
                                            int n = this.Instruments.Count;
                                            // UnityEngine.Random.Range with ints excludes the
                                            // upper bound, so with 3 instruments left the index is
                                            // 0, 1 or 2.
                                            this.WhatIsPlaying = n == 0 ? -1 : UnityEngine.Random.Range(0, n); 
                                            if(this.WhatIsPlaying >= 0) 
                                            {
                                                var pinstr = this.Instruments[this.WhatIsPlaying];
                                            }
                                            
                                        }
                                    }

                                    // The held item is dropped whether or not it was an
                                    // instrument.
                                    ent.drop();
                                }
                            }
                            
                        }

                    }
                    Logger.log(title + " removed.");
                    // In mood 4, the departing entity's laugh-once flag and a are reset when it is
                    // not a protagonist or stands on the ground, and the mood drops back to 0.
                    if(mood.mood == 4)
                    {
                        var ent = oldBou.GetComponent<BelviRen.Entity>();
                        if(ent != null)
                        {
                            if(ent.type != BelviRen.BouType.Protagonist || ent.GetComponent<BelviRen.Protagonist>().inGround) 
                            {  
                                ent.a = 0; 
                                ent.reacted = false; 
                            }
                        }
                        mood.mood = 0;
                    }
                    Destroy(GameObject.Find("n"));
                    // The stage takes the figure, and the record is then emptied so GetFreeBeyBou
                    // can reuse it.
                    stage.took(bb.go);
                    bb.id = 0;
                    bb.go = null;
                    bb.lastSeen = 0;
                    // Counts are refreshed after each removal, so later decisions in the same pass
                    // see the smaller cast.
                    UpdateCount();
                    

                }
            }
        }
        
    }
    // Tweak needed: A slot change desn't mean the previous figure was removed
    // to clean the controller, always run serial monitor on a settings screen
    public void UpdateSlots(int count = 0, int[] slots = null, string error = null)
    {
        //create shadowSlots if it wasn't already; this will get the new slots from the seri menu
        if(shadowSlots == null)
        {
            // Also reached on the first call from a listener, which may happen before Awake.
            shadowSlots = new List<int>();
        }
        // The lock is on the list object held when the call starts; the list may be replaced
        // inside, and RefreshBous takes the same lock.
        lock(shadowSlots)
        {
            // slots holds the ids currently read; a null list clears the shadow copy, otherwise
            // the copy is replaced by the new ids.
            if(slots == null)
            {
                shadowSlots.Clear();
            }
            else
            {
                shadowSlots = new List<int>(slots);
            }
            
            
            // No ids, or a count below 1, means every slot is empty: every record with an id ends
            // its fights, hands its figure to stage.took and is freed, instruments are cleared,
            // and the method returns before the React start below.
            if(count < 1 || slots == null)
            { 
                foreach (var bb in bbs)
                {
                    if(bb == null) {continue;}
                    if(bb.id != 0)
                    {
                        if(bb.go != null) 
                        {
                            EndConflicts(bb);
                            stage.took(bb.go);
                            bb.go = null; 
                        }

                        bb.id = 0;
                        bb.lastSeen = 0; 
                    }
                }
                this.Instruments.Clear(); this.WhoIsPlaying = null;
                slots = new int[0];
                return;
            }

            // A mismatch is only logged; the slots array, not count, decides which ids are placed.
            if(count != slots.Length)
            {
                Debug.LogWarningFormat("Unexpected@Bouppeteer.UpdateSlots: The count ({0}) doesn't match the number of slots given ({1})", count, slots.Length);
            }


            // Counts records that still hold a figure; it sets where the record padding below
            // starts.
            var bbsAlive = 0;
            for(int i = 0; i < bbs.Count; i ++)
            {
                if(bbs[i] == null) { continue; }
                if(bbs[i].go == null) 
                { 
                    continue;
                }
                else
                {
                    ++bbsAlive;
                }
            }
            // Example: with 2 records, both with figures, and a count of 4, two empty records are
            // appended, giving 4.
            if(bbs.Count < count)
            {
                for(int i = bbsAlive; i < count; i ++)
                {
                    BeyBou bb = new BeyBou();
                    bb.id = 0;
                    bb.lastSeen = Time.time;
                    bb.go = null;
                    bbs.Add(bb); 
                }
            }
            // Starts as every reported id; ids already on stage are taken out in the loop below,
            // so what remains are new arrivals.
            List<int> freeIds = new List<int>(slots);

            var title = String.Empty;
            // Remembers the list size before the loop, for the removal pass that follows.
            var bbsInit = bbs.Count;
            for(int i = 0; i < bbs.Count; i ++)
            {
                BeyBou bb = bbs[i];
                // Only records holding both an id and a figure are checked against the new list.
                if(bb.id == 0 || bb.go == null) continue;

                if(freeIds.IndexOf(bb.id) == -1)
                {
                    // A figure missing from the list keeps its place while lastSeen + wait is
                    // still at or after now: with wait 1 and lastSeen 5.0, it stays until 6.0 and
                    // is removed on a later call.
                    if(bb.lastSeen + wait >= Time.time) 
                    { 
                        continue;
                    }
                    if(bb == null || bb.go == null) continue;
                    BelviRen.Bou oldBou = bb.go.GetComponent<BelviRen.Bou>();
                    if(oldBou == null) continue;
                    title = oldBou.title;

                    // Item removal here takes held, unlocked items from their holders and takes
                    // instruments off the turn list, as in RefreshBous.
                    if(oldBou.isItem)
                    {

                        BelviRen.Item item = bb.go.GetComponent<BelviRen.Item>();

                        if(item != null && item.Holder != null && !item.Locked)
                        {
                            BelviRen.Entity h = item.Holder.GetComponent<BelviRen.Entity>();
                            if(h != null)
                            {
                                h.drop();
                                item.show(false);
                            }
                            

                            BelviRen.Instrument instr = item.GetComponent<BelviRen.Instrument>();  
                            if(instr != null)
                            {
                                if(instr.isPlaying) {instr.play(false);}
                                this.Instruments.Remove(instr);
                                if(this.Instruments.Count == 0) { this.WhoIsPlaying = null; EveryoneStop(); }
                            }
                            
                        }
                    }
                    else if(oldBou.isEntity)
                    {
                        // End conflicts if the item is in one
                        EndConflicts(bb);

                        if(oldBou.type == BelviRen.BouType.Protagonist)
                        {
                            // remove curiosities of the starter, if any
                            BelviRen.Entity ent = oldBou.GetComponent<BelviRen.Entity>();

                            if(ent != null) 
                            {
                                var it = ent.holding;

                                if(it != null )
                                {
                                    BelviRen.Instrument instr = it.GetComponent<BelviRen.Instrument>();  
                                    if(instr != null)
                                    {
                                        this.Instruments.Remove(instr);
                                        // When the departing protagonist was the current player, a
                                        // random remaining instrument index is chosen, or -1 when
                                        // none remain.
                                        if(ent == WhoIsPlaying) 
                                        { 
                                            int remaining = this.Instruments.Count;
                                            this.WhatIsPlaying = remaining == 0 ? -1 : UnityEngine.Random.Range(0, remaining); 
                                            if(this.WhatIsPlaying >= 0) 
                                            {
                                                var pinstr = this.Instruments[this.WhatIsPlaying];
                                            }
                                            
                                        }
                                    }

                                    // The departing protagonist drops what it holds, here with the
                                    // true argument.
                                    ent.drop(true);
                                }
                            }
                            
                        }
                    }
                    
                    Debug.Log(bb.go.name);
                    Logger.log(title + " removed.");

                        // The record is freed only after all the cleanup above, so the stage gets
                        // the figure while its components are still in place.
                        stage.took(bb.go);
                        bb.id = 0;
                        bb.go = null;
                        bb.lastSeen = 0;
                        
                    

                }
                else
                {
                    // Ids already on stage are removed from freeIds, leaving only new ids to be
                    // placed below.
                    freeIds.Remove(bb.id);
                    // A figure still in the list gets a fresh lastSeen, which restarts its grace
                    // period.
                    bb.lastSeen = Time.time;
                }
            }
            // When the loop left more records than it started with, null entries are removed from
            // the list, once for each extra record.
            if(bbsInit < bbs.Count)
            {
                for(int b = bbsInit; b < bbs.Count; b ++)
                {
                    bbs.Remove(null);
                }
            }

            // Places each remaining new id in a free record.
            for(int i = 0; i < freeIds.Count; i ++)
            {
                // Any exception while placing one id is caught and ignored, so the remaining ids
                // are still placed.
                try
                {
                    // Id 0 marks a free record, so a reported 0 is never placed.
                    if(freeIds[i] == 0) { continue;}
                    int id = 0;
                    
                    BeyBou bb = GetFreeBeyBou();
                    bb.lastSeen = Time.time;
                    title = "Unknown (" + bb.id + ")";
                    id = 0;

                    id = freeIds[i];

                    // The catalog makes a copy of the figure for this id; without one, the record
                    // still keeps the id, so the same id is not treated as new on later calls, but
                    // it has no figure.
                    var copy = Global.Catalog.copyBou(id);
                    if(copy == null) // Bou with such ID wasn't found, either its NULL or its id is < 4)
                    {
                        bb.id = id;
                        bb.go = null;   // was 'unknown' one; now set to 'none'
                    }
                    else // generate, if possible, bou with such ID
                    {
                        // Same Bou, nothing to do here:
                        if(copy == bb.go)
                        {
                            continue;
                        }
                        
                        // A record reused while still holding a figure has that figure halted,
                        // stopped and removed before it takes the new one.
                        if(bb.go != null) 
                        {
                            var e = bb.go.GetComponent<BelviRen.Entity>(); 
                            if(e != null)
                            {
                                e.halt();       // stops(cancels) previous action
                                e.stopAllActions();
                                e.Remove(false);
                            }
                        }

                        bb.id = id;
                        bb.go = copy.gameObject;
                        bb.lastSeen = Time.time;
                        BelviRen.Bou bou = copy.GetComponent<BelviRen.Bou>();
                        title = bou.title;

                        // order marks the kind of entity arriving (1 protagonist or animal, 2
                        // antagonist), which picks the crowd reaction below; audibleOutput is
                        // false when the item goes straight to a protagonist.
                        int order = 0;
                        bool audibleOutput = true;

                        if(bou.isItem)
                        {
                            BelviRen.Item item = bb.go.GetComponent<BelviRen.Item>();  // new for multimode (7 slots) testing

                            // Picks the most recently seen healthy protagonist with empty hands;
                            // with none, the item is shown with setPuff(true).
                            var protag = LastOfType(BelviRen.BouType.Protagonist, true); 
                            BelviRen.Entity protagonist = null;

                            if(protag == null) { item.setPuff(true); }
                            
                            // The item goes to the protagonist only in moods 0 and 4.
                            if(protag != null && protag.go != null && (mood.mood == 0 || mood.mood == 4))
                            {
                                protagonist = protag.go.GetComponent<BelviRen.Entity>();
                                if(protagonist != null)
                                {
                                    // An instrument is used by the protagonist, which halts into
                                    // play, and joins the turn list.
                                    if(bou.type == BelviRen.BouType.Instrument)
                                    {
                                        Debug.Log("added inst1");
                                        BelviRen.Instrument instr = bou.GetComponent<BelviRen.Instrument>();
                                        instr.use(protagonist);
                                        protagonist.halt("play");    // stops(cancels) previous action1

                                        audibleOutput = false;

                                        Instruments.Add(instr);
                                    }
                                    else if(bou.type == BelviRen.BouType.Object)
                                    {
                                        // The object is used once for each entry in its powers
                                        // list, each time with the use action.
                                        var o = bou.GetComponent<BelviRen.Object>();
                                        if(o != null)
                                        {
                                            foreach (var b in o.powers)
                                            {
                                                item.use(protagonist);
                                                protagonist.act("use", 0, true);
                                            }
                                        }
                                        audibleOutput = false;
                                    }
                                }
                                
                            }
                            
                        }
                        else if(bou.isEntity)
                        {
                            // Sets the figure's order field (protagonist 3, animal 1, antagonist
                            // 2) alongside the local order used for the crowd reaction.
                            if(bou.type == BelviRen.BouType.Protagonist){ bou.order = 3; order = 1;}
                            else if(bou.type == BelviRen.BouType.Animal)
                            {
                                bou.order = 1; order = 1;
                                // An arriving animal clears the targets of every record whose
                                // figure is a protagonist, and of that record's target, so
                                // protagonists leave their fights.
                                foreach (var other in bbs)
                                {
                                    if(other == null || other.go == null || other.target == null) continue;
                                    var otherBou = other.go.GetComponent<BelviRen.Bou>();
                                    if(otherBou.type == BelviRen.BouType.Protagonist) { other.target.target = null; other.target = null; }
                                }
                            }
                            else if(bou.type == BelviRen.BouType.Antagonist){ bou.order = 2; order = 2; }
                            

                            // With an active mood the new entity starts the mood's animation;
                            // otherwise it is marked not busy and reacts at once through
                            // DoReaction.
                            if(mood.mood > 0)
                            {
                                var ent = bou.GetComponent<BelviRen.Entity>();
                                if(ent != null)
                                {
                                    ent.stopAllActions();
                                    ent.act(mood.animation, 0, true); 
                                }
                            }
                            else { bou.GetComponent<BelviRen.Entity>().busy = false; DoReaction(bb); }
                        }
                        
                        // Logs the arrival and hands the figure to the stage, telling it whether
                        // to play sound.
                        Logger.log(title + " added.");
                        stage.placed(bb.go, audibleOutput);

                        if(bou.isEntity)
                        {
                            var ent = bou.GetComponent<BelviRen.Entity>();
                            // In any mood above 0, the reactions below are skipped; in moods 1 and
                            // 2, a grounded entity's Spine animation is set to loop sleep or cold.
                            if(mood.mood > 0)  // mood settings?? crowd, nature, soccer, soldadesca
                            {
                                ent.stopAllActions();
                                if(ent.type != BelviRen.BouType.Protagonist || ent.GetComponent<BelviRen.Protagonist>().inGround) 
                                {        
                                     if(mood.mood == 1) { ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().loop=true; ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().AnimationName= "sleep"; ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().loop = true; }
                                    if(mood.mood == 2) { ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().loop = true; ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().AnimationName = "cold";  ent.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().loop = true; }
                                    
                                }
                                // Leaves the placement of this id here, so the conflict and crowd
                                // handling below does not run in moods above 0.
                                continue;   
                            }
                            // An arriving animal ends every fight involving a protagonist, and
                            // each freed starter may search for a new target.
                            if(bou.type == BelviRen.BouType.Animal) { EndAllConflicts(BelviRen.BouType.Protagonist, true); }
                            // While someone plays music, every other newcomer turns toward the
                            // player and dances; the player's own figure is left alone.
                            if(WhoIsPlaying != null)
                            {
                                if(WhoIsPlaying.gameObject == bb.go) { continue; }
                                var player = WhoIsPlaying.GetComponent<BelviRen.Bou>();
                                ent.Turn(player.x < bou.x);
                                ent.act("dance", 0, true);
                            } else {
                                // Protagonist or animal arrival: other free, healthy, grounded
                                // protagonists and animals look at it and laugh, but only when no
                                // antagonist is present; antagonists that are not busy look and go
                                // idle.
                                if(order == 1)
                                {
                                    // ANIMAL PROTAGONIST. Animal starts to laugh
                                    foreach (var bib in bbs)
                                    {
                                        if(bib == null) continue; 
                                        if(bib == bb) continue; 
                                        if(bib.go == null) continue;     
                                        var f = bib.go.GetComponent<BelviRen.Bou>();
                                        if(f == null) continue;
                                        if(!f.isEntity) continue;
                                        if(bib.target != null) continue;
                                        if(f.type == BelviRen.BouType.Protagonist || f.type == BelviRen.BouType.Animal)
                                        {
                                            var entity = f.GetComponent<BelviRen.Entity>();
                                            if(entity.health < 1) continue;
                                            // Any antagonist on stage suppresses the laugh for
                                            // protagonists and animals.
                                            if(TotalAntas >= 1) continue;
                                            // Protagonists not on the ground do not react.
                                            if(f.type == BelviRen.BouType.Protagonist && !entity.GetComponent<BelviRen.Protagonist>().inGround) continue;
                                            entity.halt();
                                            entity.lookAt(bou);
                                            entity.act("laugh", 0, true);
                                        }
                                        else if(f.type == BelviRen.BouType.Antagonist)
                                        {
                                            var entity = f.GetComponent<BelviRen.Entity>();
                                            if(entity.health < 1) continue;
                                            if(entity.busy) continue;
                                            entity.halt();
                                            entity.lookAt(bou);
                                            entity.act("idle");
                                        }
                                        
                                    }
                                }
                                else if(order == 2)
                                {
                                    // ANTAGONIST PROTAGONIST. Protag starts to laugh
                                    foreach (var bib in bbs)
                                    {
                                        if(bib == null) continue; 
                                        if(bib == bb) continue; 
                                        if(bib.go == null) continue;     
                                        var f = bib.go.GetComponent<BelviRen.Bou>();
                                        if(f == null) continue;
                                        if(!f.isEntity) continue;
                                        if(bib.target != null) continue;
                                        var entity = f.GetComponent<BelviRen.Entity>();
                                        if(entity == null) continue;

                                        if(entity.health < 1) { continue; }
                                        if(f.type == BelviRen.BouType.Protagonist)
                                        {
                                            entity.halt();
                                            entity.lookAt(bou);
                                            entity.act("spook", 1, true);
                                        }
                                        else if(f.type == BelviRen.BouType.Animal)
                                        {
                                            entity.halt();
                                            entity.act("spook", 1, true);
                                        }
                                        else if(f.type == BelviRen.BouType.Antagonist)
                                        {
                                            entity.halt();
                                            entity.lookAt(bou);
                                        }
                                    }
                                }
                            }
                        }
                    }
                } 
                catch(System.Exception)
                {
                    
                } // this should be done on positive confirmation
            }

            // Refreshes the counts once all arrivals are placed.
            UpdateCount();

            // The first call that gets past the empty-slot branch starts React; later calls find
            // stageIsActive true and leave the running coroutine alone.
            if(!this.stageIsActive)
            {
                StopCoroutine("React");
                this.stageIsActive = true;
                StartCoroutine("React");
            }
        }
        
    }
    /// <summary>
    /// Clears the whole stage: fights end, every figure goes back to the stage, counters reset and
    /// the record list empties. Update calls it on the Return key.
    /// </summary>
    public void Reset()
    {
        // Ends every fight with targets cleared, and the list is then emptied as well.
        EndAllConflicts(BelviRen.BouType.None); 

        this.conflicts.Clear();
        foreach (var bb in bbs)
        {
            if(bb == null) {continue;}
            if(bb.id != 0)
            {
                if(bb.go != null) 
                {
                    stage.took(bb.go); 
                }

                bb.id = 0;
                bb.go = null;
                bb.lastSeen = 0;
            }
        }
        
        // Counters are zeroed by hand; UpdateCount would give the same result once bbs is empty.
        TotalProts = 0;
        TotalAnims = 0;
        TotalAntas = 0;
        TotalGood = 0;

        TotalOccupied = 0;

        // stage.Clear runs after each figure was handed to stage.took.
        stage.Clear();

        bbs.Clear();

        // With no arguments, UpdateSlots takes its empty-slot branch, so instruments and the
        // player are cleared and it returns without restarting React.
        UpdateSlots();
    }
    
    /// <summary>
    /// Returns the healthy record of the given type with the latest lastSeen, or null. With
    /// onlyFree, entities holding something are passed over. Ties keep the earlier record.
    /// </summary>
    public BeyBou LastOfType(BelviRen.BouType type, bool onlyFree = false)
    {
        BeyBou ret = null;
        foreach (var bb in bbs)
        {
            if(bb.id == 0 || bb.go == null) { continue;}
            var t = bb.go.GetComponent<BelviRen.Entity>();
            if(t == null) continue;
            if(t.type != type) continue;
            if(ret != null)
            {
                // The lastSeen comparison comes before the health and holding checks, so a
                // later-seen record that fails those checks does not replace an earlier pick.
                if(ret.lastSeen >= bb.lastSeen) continue;
            }
            if(t.health < 1) continue;
            if(onlyFree)
            {
                var r = bb.go.GetComponent<BelviRen.Entity>();
                if(r == null) continue;
                if(r.holding != null) continue;
                
                ret = bb;
                
                continue;
            }
            ret = bb;
        }
        return ret;
    }

    /// <summary>
    /// Picks a uniformly random record of the type with a figure; protagonists off the ground are
    /// excluded. Health is not checked here, so callers check it.
    /// </summary>
    public BeyBou RandomOfType(BelviRen.BouType type)
    {
        var pool = new List<BeyBou>();
        foreach (var bb in bbs)
        {
            if(bb.id == 0 || bb.go == null) { continue;}
            var t = bb.go.GetComponent<BelviRen.Bou>();
            if(t == null) continue;
            if(t.type != type) continue;
            // Protagonists must be on the ground to be chosen.
            if(t.type == BelviRen.BouType.Protagonist && !bb.go.GetComponent<BelviRen.Protagonist>().inGround) continue;
            
            pool.Add(bb);
        }
        if(pool.Count == 0) return null;
        // Int Range excludes its upper bound, so the index always lies within the pool.
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Counts entities of a type; non-entity figures are skipped. With includeFainted, every such
    /// entity counts regardless of health or occupied; otherwise entities at or below 0 health are
    /// skipped, and occupied limits the count to occupied entities.
    /// </summary>
    public int CountBous(BelviRen.BouType type, bool includeFainted = false, bool occupied = false)
    {
        int ret = 0;
        foreach (var bb in bbs)
        {
            if(bb.id == 0 || bb.go == null) { continue;}
            var t = bb.go.GetComponent<BelviRen.Bou>();
            if(t.type != type) continue;
            var entity = bb.go.GetComponent<BelviRen.Entity>();
            if(entity == null) continue;

            // includeFainted counts at once and ignores the occupied filter.
            if(includeFainted) { ret ++; continue; } 
            if(!includeFainted && entity.health <= 0) continue;
            // With occupied, only entities whose occupied flag is set are counted.
            if(occupied && entity.occupied) { ret ++; continue; } 
            if(occupied) continue;
            ret ++;
        }
        return ret;
    }

    /// <summary>
    /// Healthy counts per type set by UpdateCount; TotalGood is protagonists plus animals, and
    /// TotalOccupied counts occupied antagonists.
    /// </summary>
    int TotalProts, 
        TotalAnims,
        TotalAntas,
        TotalGood,
        
        TotalOccupied;

    /// <summary>
    /// Balance flags from UpdateCount; both are false when the good side is exactly twice the
    /// antagonists.
    /// </summary>
    bool allGood, allBad;


    /// <summary>
    /// Recounts the healthy cast and derives the balance flags; DoReaction, SearchAndEngage and
    /// React read these after calling it.
    /// </summary>
    public void UpdateCount()
    {
        TotalProts =     CountBous(BelviRen.BouType.Protagonist, false);
        TotalAnims =     CountBous(BelviRen.BouType.Animal, false);
        TotalAntas =     CountBous(BelviRen.BouType.Antagonist, false);

        TotalOccupied = CountBous(BelviRen.BouType.Antagonist, false, true);
        TotalGood =  TotalProts + TotalAnims;

        // Example: 2 protagonists and 1 animal against 1 antagonist gives TotalGood 3 > 2, so
        // allGood; 2 good against 1 antagonist gives 2, neither flag set; 1 good against 1 gives 1
        // < 2, so allBad.
        allGood = TotalGood > TotalAntas*2;
        allBad =  TotalGood < TotalAntas*2;
    }
    
    /// <summary>
    /// Returns how many figures of the filter type, or of any type for None, stand right of who
    /// minus those left of it; equal x counts as right. Example: 3 right and 1 left gives 2.
    /// </summary>
    public int FindCrowd(BeyBou who, BelviRen.BouType filter = BelviRen.BouType.None)
    {
        if(who == null || who.go == null) { return 0; }
        var bou = who.go.GetComponent<BelviRen.Bou>();
        if(bou == null) return 0;
        int l = 0;
        int r = 0;
        foreach (var bb in bbs)
        {
            if(bb == null) continue;
            if (bb == who) continue;
            if (bb.go == null) continue;  
            var t = bb.go.GetComponent<BelviRen.Bou>();

            if(t == null) continue;
            if(filter != BelviRen.BouType.None && filter != t.type) continue;

            if(t.x < bou.x)
            {
                l ++;
            }
            else
            {
                r ++;
            }
        }
        // A negative result means the type is crowded on the left; DoReaction turns an animal
        // toward that side when menacing.
        return r - l;
    }
    /// <summary>
    /// Turns every healthy entity toward the given entity, only in moods 0 and 4; with
    /// unlessInConflict, records that have a target keep facing their opponent.
    /// </summary>
    public void EveryoneLook(GameObject what, bool unlessInConflict = false)
    {
        if(what == null) return;
        // Other moods keep their own poses, so nobody turns.
        if(mood.mood != 0 && mood.mood != 4) { return; }
        var who = what.GetComponent<BelviRen.Bou>();
        if(who == null) return;
        if(!who.isEntity) return;
        foreach (var bb in bbs)
        {
            if(bb == null) continue;
            if (bb.go == null) continue;    
            if(bb.go == what) continue;
            if(unlessInConflict == true) { if(bb.target != null) continue; }
            var t = bb.go.GetComponent<BelviRen.Entity>();
            if(t == null) continue;
            if(t.health < 1) continue;

            // Passes true when the watched figure stands left of the turning one.
            t.Turn(who.x < t.x);
        }
    }

    /// <summary>
    /// Stops every entity and halts into then unless it is already doing it; in mood 4 the halt is
    /// left out. When then is non-empty, items held by the touched entities are dropped.
    /// </summary>
    public void EveryoneMood(string then = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int number = 0)
    {   // all bous are set to do a specific animation stopping
        // the action they are currently doing. 
        // Nomally called by Mood, on seting a call     
        var items = new List<BelviRen.Item>();
        
        foreach (var bb in bbs)
        {
            if (bb == null) continue;    
            if(bb.go == null) continue;        
            var r = bb.go.GetComponent<BelviRen.Entity>();
            if(r != null)
            {
                r.stopAllActions();
                if(r.doing != then) // necessary, to  avoid self-looping bluejam 
                {
                    // In mood 4 actions are stopped but not redirected into the new animation.
                    if(mood.mood != 4) 
                    {
                       r.halt(then); 
                    }
                    var item = r.holding;           // activate it
                    if(item != null)
                    {
                        items.Add(item);
                    }
                }
            }
        
            // Runs inside the loop over records, so items collected so far are dropped after each
            // record; the Holder check skips items no longer held.
            if(then.Length > 0)
            {
                foreach (var i in items)
                {
                    if(i.Holder != null) {Debug.Log(callerName + " " + number); i.drop(false);};
                }
            }
        }
        
    }


    
    /// <summary>
    /// Stops every entity except the given record and optionally starts then, only in moods 0 and
    /// 4. Fainted entities holding an instrument are instead told to play while someone else is the
    /// player.
    /// </summary>
    public void EveryoneStop(string then = "", BeyBou except = null, bool includeMusicians = false, [CallerMemberName] string callerName = "", [CallerLineNumber] int numb = 0)
    {
        // Any other mood keeps its animation running, so nothing is stopped.
        if(mood.mood != 0 && mood.mood != 4) { return; }

        foreach (var bb in bbs)
        {
            if (bb == null) continue;    
            if (bb.go == null) continue;     
            if (bb == except) continue;     

            var r = bb.go.GetComponent<BelviRen.Entity>();
            if(r == null) continue;
            
            // A fainted holder is not stopped; only when another figure is the current player and
            // the held item is an instrument is it told to play.
            if(r.health < 1 && r.holding != null)
            {
                if(this.WhoIsPlaying != null && bb.go != this.WhoIsPlaying.gameObject)
                {
                    if((r.holding == null ? null : r.holding.GetComponent<BelviRen.Instrument>()) != null)
                    {
                        r.act("play", 0, false);
                    }
                }
            }
            else if(r != null)
            {
                // Stops, halts, and starts then when non-empty.
                r.stopAllActions();
                r.halt();       // stops all actions, halts at last one
                if(then.Length > 0) 
                { 
                    r.act(then);
                } 
            }
        }
    }
    /// <summary>
    /// Plays a special animation and its sound on every entity except protagonists off the ground,
    /// then drops any items those entities held.
    /// </summary>
    public void EveryoneSpecial(string then = "")
    {
        var items = new List<BelviRen.Item>();
        
        foreach (var bb in bbs)
        {
            if (bb == null) continue;    
            if (bb.go == null) continue;    
            var r = bb.go.GetComponent<BelviRen.Entity>();
            // Airborne protagonists keep what they are doing.
            if(r != null && (r.type != BelviRen.BouType.Protagonist || r.GetComponent<BelviRen.Protagonist>().inGround))
            {
                r.stopAllActions();
                r.halt();
                if(then.Length > 0) 
                { 
                    r.AnimateSpecial(then);
                    r.MakeSound(then);
                    var item = r.holding;
                    if(item != null)
                    {
                        items.Add(item);
                    }
                } 
            }
        
            // As in EveryoneMood, collected items are dropped after each record, when still held.
            if(then.Length > 0)
            {
                foreach (var i in items)
                {
                    if(i.Holder != null) i.drop(false); 
                }
            }
        }
    }
    /// <summary>
    /// Finds the record of the excepted entity and stops everyone else; with no match, or no entity
    /// given, everyone is stopped.
    /// </summary>
    public void EveryoneStop_Entity(string then = "", BelviRen.Entity except = null, bool includeMusicians = false)
    {
        
        foreach (var b in bbs)
        {
            if(except != null && b.go == except.gameObject)
            {
                EveryoneStop(then, b, includeMusicians);
                return;
            }
        }
        Debug.Log("Stoppineveryonw");
        EveryoneStop(then, null, includeMusicians);
    }

    /// <summary>
    /// Checks x against subarea[where], using x as the left bound and width as the right bound.
    /// </summary>
    private bool IsIn(BelviRen.Entity who, int where)
    {
        if(who == null) { return false; }
        return who.x >= stage.subarea[where].x && who.x <= stage.subarea[where].width;
    }
    /// <summary>
    /// Spans from the left bound of subarea start to the right bound of subarea end.
    /// </summary>
    private bool IsBetween(BelviRen.Entity who, int start, int end)
    {
        if(who == null) { return false; }
        return who.x >= stage.subarea[start].x && who.x <= stage.subarea[end].width;
    }
    /// <summary>
    /// Random x between the left and right bounds of one subarea.
    /// </summary>
    private float GetRandomXIn(int where)
    {
        return UnityEngine.Random.Range(stage.subarea[where].x, stage.subarea[where].width);
    }
    /// <summary>
    /// Int Range(1, 100) yields 1 to 99, so ShouldI(20) is true for 19 of 99 values, a bit under 20
    /// percent.
    /// </summary>
    private bool ShouldI(float threshold)
    {
        return UnityEngine.Random.Range(1, 100) < threshold;
    }

    /// <summary>
    /// Refreshes counts and, outside mood 4, picks a random target and opens a fight with it.
    /// Animals are preferred, then protagonists, then antagonists.
    /// </summary>
    private void SearchAndEngage(BeyBou who)
    {
        UnityEngine.Debug.Log("Searching" );
        UpdateCount();
        BeyBou target = null;
        // In mood 4 nobody starts a fight.
        if(mood.mood != 4) 
        {
            // Counts exclude fainted figures, but RandomOfType does not, hence the health check
            // below.
            if(TotalAnims > 0) { target = RandomOfType(BelviRen.BouType.Animal); }
            else if(TotalProts > 0) { target = RandomOfType(BelviRen.BouType.Protagonist); }
            else if(TotalAntas > 0) { target = RandomOfType(BelviRen.BouType.Antagonist); }

            if(target !=  null && target.go != null)
            {
                var entity = target.go.GetComponent<BelviRen.Entity>();
                if(entity != null && entity.health > 0) 
                {
                    // Only a target on the ground can be fought.
                    if(entity.type != BelviRen.BouType.Protagonist || entity.GetComponent<BelviRen.Protagonist>().inGround) 
                    {
                        StartConflict(who, target);
                        // StartConflict refuses a figure of the same name, the searcher itself included.
                        if(who.target == target) Logger.log(who.go.GetComponent<BelviRen.Entity>().title + " begun a Conflict with " + entity.title);
                    }
                    else
                    {
                        // An airborne protagonist target is only halted, and no fight begins.
                        target.go.GetComponent<BelviRen.Entity>().halt();
                        target = null;
                    }
                    
                } 
            }
        }
    }
    /// <summary>
    /// Runs once per record on each React tick and once when an entity arrives with no mood set. It
    /// decides that figure's next action from the mood, the music state, fights and the counts,
    /// usually halting first and returning after one choice.
    /// </summary>
    private void DoReaction(BeyBou bb)
    {
        UpdateCount();
        if(bb == null) return;
        if(bb.id == 0) return; // skip a bou if it if doesn't exist (e.i. unknown bou)
        if(bb.go == null) return;  
        if(!bb.go.activeSelf) return;
        
        var bou = bb.go.GetComponent<BelviRen.Bou>();
        
        // Moods 1 to 3 only keep grounded entities in the mood's animation; nothing else is
        // decided.
        if(mood.mood > 0 && mood.mood != 4)     // create passion for nature
        {
            var ent = bou.GetComponent<BelviRen.Entity>();
            if(ent == null) { return; }
            if(ent.type != BelviRen.BouType.Protagonist || ent.GetComponent<BelviRen.Protagonist>().inGround) 
            {
                ent.stopAllActions();
                ent.act(mood.animation, 0, true); 
            }
            return;
        }
        else if(mood.mood == 4)
        {
            // In mood 4 each grounded entity laughs once; reacted stays set until RefreshBous
            // clears it, and behaviour then goes on below.
            var ent = bou.GetComponent<BelviRen.Entity>();
            if(ent == null) { return; }
            if(ent.type != BelviRen.BouType.Protagonist || ent.GetComponent<BelviRen.Protagonist>().inGround) 
            {
                if(!ent.reacted)
                {
                    ent.act("laugh", 1, false); Debug.Log("Laugh once"); ent.reacted = true;        
                }
            }
        }
        
        // An unheld, unlocked item goes to the most recently seen free protagonist, in mood 0 or
        // 4.
        if(bou.isItem)
        {
            Debug.Log("Add item");
            BelviRen.Item item = bb.go.GetComponent<BelviRen.Item>();  // new for multimode (7 slots) testing
            
            if(item.Holder == null && !item.Locked)
            {
                var protag = LastOfType(BelviRen.BouType.Protagonist, true);                                    // search for last protagonist which is not busy nor incapacitated
                BelviRen.Entity protagonist = null;

                // With no free protagonist the item waits for a later tick.
                if(protag == null || protag.go == null)
                {
                    if(item.Holder != null) 
                    {
                        item.drop(false, true);
                        item.show(true);
                    }
                    return;
                }
                else
                {
                    protagonist = protag.go.GetComponent<BelviRen.Entity>();
                }
                
                // An Object is used at once; an instrument is held and played, and joins the turn
                // list, only when the protagonist is on the ground.
                if(protagonist != null && (mood.mood == 0 || mood.mood == 4))
                {
                    Debug.Log("Objeto");
                    if(bou.type == BelviRen.BouType.Object)
                    {
                        var o = bou.GetComponent<BelviRen.Object>();
                        if(o != null)
                        {
                                item.use(protagonist);
                                protagonist.act("use", 0, true);
                            return;
                        }
                        
                    }
                    else if(bou.type == BelviRen.BouType.Instrument)
                    {
                        Debug.Log("added inst2");
                        if(protagonist.GetComponent<BelviRen.Protagonist>().inGround) 
                        {
                            BelviRen.Instrument instr = item.GetComponent<BelviRen.Instrument>();
                            if(instr != null)
                            {
                                Debug.Log("Usa2");
                                protagonist.hold(instr);
                                protagonist.act("play");
                                Instruments.Add(instr);
                                return;
                            }
                        }
                       
                    }
                }
            }
        }
        else if(bou.isEntity)
        {
            var entity = bou.GetComponent<BelviRen.Entity>();
            if(entity == null) { return; }
            // A fainted entity plays faint once; ko or faint already running is left alone, and
            // nothing else is decided.
            if(entity.health < 1)
            {
                if(entity.doing != "ko" && entity.doing != "faint")
                {
                    entity.act("faint", 0, false);
                }
                return;
            }
            else if(WhoIsPlaying != null)
            {
                // While music plays: the player resumes play when held-item animation stopped,
                // empty-handed or holdIt entities dance toward the player, and others holding an
                // instrument play along.
                var player = WhoIsPlaying.GetComponent<BelviRen.Bou>();
                if(player != null)
                {
                    // The player halts into play only when it is neither playing nor running its
                    // held item's animation.
                    if(bb.go == WhoIsPlaying.gameObject)
                    {
                        if(entity.doing != "play")
                        {
                            if(entity.holding != null && entity.doing != entity.holding.animationName) { entity.halt("play"); return; }
                        }
                    }
                    else if(entity.holding == null || entity.holdIt)
                    {
                        // Grounded entities not already dancing face the player and dance.
                        if((entity.type != BelviRen.BouType.Protagonist || entity.GetComponent<BelviRen.Protagonist>().inGround) && entity.doing != "dance")
                        {
                            entity.halt();
                            entity.lookAt(player);
                            entity.act("dance");
                        }
                        
                    }
                    else
                    {
                        // Holders of an instrument not already playing or running its animation
                        // start play.
                        if(entity.doing != "play")
                        {
                            if(entity.holding != null && entity.doing != entity.holding.animationName) { 
                            if((entity.holding == null ? null : entity.holding.GetComponent<BelviRen.Instrument>()) != null)
                            {
                                entity.act("play"); 
                            }
                            } 
                        }
                    }
                    
                    
                }
                return;
            }
            else if (bb.target != null) { return; }
            
            // Protagonists act only when not busy, not walking, and either empty-handed or marked
            // holdIt, with an action set.
            if(bou.type == BelviRen.BouType.Protagonist && !entity.isBusy() && !entity.isWalking)
            {
                if(entity.holding == null || entity.holdIt)
                {
                    if(entity.action == null) { return; }
                    // no conflict
                    if(allGood || mood.mood == 4)
                    {
                        // A lone good figure stays on the ground and either goes idle
                        // (ShouldI(40)) or walks to a random point on the other side.
                        if(TotalGood == 1)
                        {
                            if(!entity.GetComponent<BelviRen.Protagonist>().inGround) { return; }
                            // ShouldI(40) is true for 39 of 99 values.
                            if(ShouldI(40))   // find someone
                            {
                                entity.halt();
                                entity.act("idle", UnityEngine.Random.Range(1, 2), false);
                            }
                            else            // look for another good protagonist
                            {
                                entity.halt();
                                // A figure left of x 0 walks into subarea 3, otherwise into
                                // subarea 0; going by the stage bounds React uses, that is the far
                                // side.
                                if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                                else { entity.walkX(GetRandomXIn(0)); }
                            }
                            return;
                        }
                        
                        if(allBad && mood.mood != 4)
                        {
                            entity.halt();
                            entity.act("afraid", UnityEngine.Random.Range(1, 2), false);
                            return;
                        }
                        
                        // Follow a normal behaviour
                        if(ShouldI(20))     // idle
                        {
                            entity.halt();
                            entity.act("idle", UnityEngine.Random.Range(1, 2), false);
                        } 
                        else                // go anywhere and explore    
                        {
                            entity.halt();
                            if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                            else { entity.walkX(GetRandomXIn(0)); }
                        }
                    }
                    else // conflict
                    {
                        // Without allGood and outside mood 4, the protagonist shows fear and stays
                        // put.
                        entity.act("afraid", 0, true);
                        return;
                    }
                    return;
                }
            }
            else if(bou.type == BelviRen.BouType.Animal && !entity.isBusy())
            {
                // With no antagonists, or in mood 4, an idle animal goes idle about one time in
                // five and otherwise walks across the stage; walking animals are left alone.
                if(TotalAntas == 0 || mood.mood == 4)
                {
                    // no conflict
                    if(TotalGood == 1 && !entity.isWalking) 
                    {
                        if(ShouldI(20) && !entity.isWalking)
                        {
                            entity.halt();
                            entity.act("idle");
                        } 
                        else if(!entity.isWalking)           
                        {
                            entity.halt();
                            if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                            else { entity.walkX(GetRandomXIn(0)); }
                        }
                        return; 
                    }
                    // Same idle-or-walk choice when other good figures are present.
                    if(!entity.isWalking)
                    {
                        entity.halt();
                        if(ShouldI(20))
                        {
                            entity.halt();
                            entity.act("idle");
                        } 
                        else            // go anywhere and explore    
                        {
                            entity.halt();
                            if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                            else { entity.walkX(GetRandomXIn(0)); }
                        }
                        return;
                    }
                    return;
                }
                else 
                {
                    // conflict
                    if(allBad && mood.mood != 4) { entity.act("menace", 0, false); return; }

                    // With antagonists present and the good side not outnumbered, an animal that
                    // is not being attacked turns toward the antagonist crowd and menaces about
                    // one time in five, and otherwise walks if still.
                    if(ShouldI(20))
                    {
                        if(!entity.gettingAttacked)
                        {
                            entity.halt();
                            // FindCrowd below 0 means more antagonists stand on the left.
                            entity.Turn(FindCrowd(bb, BelviRen.BouType.Antagonist) < 0);
                            entity.act("menace", 0, false);
                        }
                    }
                    else if (!entity.isWalking)          // go anywhere and explore    
                    {
                        if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                        else { entity.walkX(GetRandomXIn(0)); }
                    }
                    return;
                }
            }
            else if(bou.type == BelviRen.BouType.Antagonist && !entity.isBusy() && !entity.isWalking && !entity.busy)
            {
                // Antagonists attack when there is nothing good on stage or in mood 4; a lone one
                // only idles or walks, and several in mood 4 also idle or walk.
                if(TotalGood == 0 || mood.mood == 4)
                {
                    // Evil wants to attack.
                    if(TotalAntas == 1)
                    {
                        if(ShouldI(20))
                        {
                            entity.halt();
                            entity.act("idle");
                        }
                        else
                        {
                            entity.halt();
                            if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                            else { entity.walkX(GetRandomXIn(0)); }
                        }
                    }
                    else if(mood.mood == 4)
                    {
                        if(ShouldI(20))
                        {
                            entity.halt();
                            entity.act("idle");
                        }
                        else
                        {
                            if(entity.x < 0) { entity.walkX(GetRandomXIn(3)); }
                            else { entity.walkX(GetRandomXIn(0)); }
                        }
                    }
                    else 
                    {
                        // With several antagonists and no good figures outside mood 4, targets can
                        // only be other antagonists.
                        if(bb.target == null) SearchAndEngage(bb);
                    }
                }
                else
                {
                    // Evil wants to defend
                    if(!entity.busy && mood.mood != 4) 
                    { 
                        // Outnumbered by more than two to one, an antagonist shows fear; otherwise
                        // a free one seeks a target.
                        if(allGood) { entity.act("afraid", 0, false); return; }
                        if(bb.target == null) { SearchAndEngage(bb); }
                    }
                }
            }
            return; // done in this loop
        }
    }

    /// <summary>
    /// Takes one health point; reaching exactly 0 moves the fight to stage 3. Example: health 1
    /// becomes 0 and sets stage 3; health 0 becomes -1 and leaves the stage to the health checks in
    /// React.
    /// </summary>
    private void hurt(BelviRen.Entity who, Conflict c)
    {
        if(--who.health == 0) { c.stage = 3; }
    }

    /// <summary>
    /// Schedules a reaction of the given kind after delay on a living entity, queuing then as its
    /// next action; returns true in every case, so it fits the bool-returning hooks.
    /// </summary>
    private bool feelAfter(float delay, BelviRen.Entity who, string how = "flinch", string then = null)
    {
        if(who.health > 0)
        {
            if(then != null)
            {
                who.nextAction = then;
            }
            who.actAfter(delay, how, 1, true);
        }
        return true;
    }
    
    // Another possibilty is to restart the player when the item is dropped
    private void SwitchPlayer()
    { 
        // No instruments means no turn to hand over.
        if(Instruments.Count == 0) { return; }

        // With one instrument it keeps the turn; with more, a different index from the previous
        // one is drawn, redrawing until it differs.
        if(Instruments.Count == 1) { WhatIsPlaying = 0; }
        else
        {
            // Example: previous index 1 with 3 instruments draws until 0 or 2 comes up; a previous
            // -1 is never drawn, so the first draw is kept.
            int before = WhatIsPlaying;
            int current = before;
            while(current == before)
            {
                current = UnityEngine.Random.Range(0, Instruments.Count);
                if(current == Instruments.Count) { current = before+1; } // if passed by one, it means it's the endof the list, skip to 0
            }

            WhatIsPlaying = current;
        }


        // The player is whoever holds the chosen instrument; it is set before the other
        // instruments are stopped.
        this.WhoIsPlaying = Instruments[WhatIsPlaying].Holder;  // must happen before stop, because another one of the theme if finalizing
        
        // A player not already playing or running its held item's animation is halted to idle and
        // then set to play.
        if(WhoIsPlaying != null && WhoIsPlaying.doing != "play")
        {
            if(WhoIsPlaying.doing != WhoIsPlaying.holding.animationName) { WhoIsPlaying.halt("idle"); WhoIsPlaying.act("play", 0, true); } 
        }


        // Only the chosen instrument keeps sounding.
        foreach (var i in Instruments)  // this will stop a playing instrument thou it is different theme. 
        {
            if(i == Instruments[WhatIsPlaying]) continue;
            i.play(false);
        }

        {
            // Playback end calls SwitchPlayer again, so turns keep passing from one instrument to
            // the next while any remain.
            Instruments[WhatIsPlaying].afterPlayback = SwitchPlayer;
            Instruments[WhatIsPlaying].play(true);
        }
        
        
        // Without a holder everyone goes idle; otherwise everyone faces the player and dances,
        // apart from the player itself.
        if(WhoIsPlaying == null)
        {
            EveryoneStop_Entity("idle");
        }
        else
        {
            EveryoneLook(WhoIsPlaying.gameObject);
            EveryoneStop_Entity("dance", WhoIsPlaying);
        }
        

    }

    
    /// <summary>
    /// The first RefreshBous runs wait seconds after start.
    /// </summary>
    public void Start()
    {
        nextCheck = Time.time + wait;
    }

    /// <summary>
    /// Main loop started by UpdateSlots; each pass gives out the music turn, advances fights when
    /// nobody plays, lets every record react, then waits reactionDelay.
    /// </summary>
    IEnumerator React()
    
    {
        // Keeps looping while stageIsActive stays true; nothing shown here sets it back to false.
        while(stageIsActive)
        {
            
            // A held instrument with no player starts the turn cycle.
            if(Instruments.Count > 0 && WhoIsPlaying == null) { Debug.Log("NewPlayer"); SwitchPlayer(); }
            
            // Fights are frozen while music plays.
            if(WhoIsPlaying == null)
            {
                var temp = conflicts.ToArray();

                for(int i = 0; i < temp.Length; i++)
                {
                    var versus = temp[i];
                    if(versus.starter == null || versus.starter.go == null) continue;                               // ignore if whomever started doesn't exist anymore
                    if(versus.match == null || versus.match.go == null) continue;
                    // A last of -1 marks a fight ended earlier in this pass.
                    if(versus.last == -1) continue;                                                       // ignore if versus has ended
                    // Each fight moves at most one step per reactionDelay.
                    if(Time.time - versus.last < this.reactionDelay) continue;                                              // ignore if time inter is not accomplished
                    
                    versus.last = Time.time;
                    var stBou = versus.starter.go.GetComponent<BelviRen.Entity>();
                    var veBou = versus.match.go.GetComponent<BelviRen.Entity>();
                    // The match is flagged as attacked for the rest of the step, which stops an
                    // animal from menacing in DoReaction.
                    veBou.gettingAttacked = true;
                    // Either side down sends the fight straight to stage 3, so the stage checks
                    // below resolve it in this same pass.
                    if(stBou.health < 1 || veBou.health < 1) { veBou.gettingAttacked = false; versus.stage = 3; }
                    // A match that left the ground ends the fight without reviving anyone.
                    if(veBou.type == BelviRen.BouType.Protagonist && !veBou.GetComponent<BelviRen.Protagonist>().inGround) { EndConflict(versus, true); continue; }
                    // A starter with a Spine animation that is busy drops the fight.
                    if(stBou.GetComponentInChildren<Spine.Unity.SkeletonAnimation>() != null && stBou.busy) { EndConflict(versus, true); continue; }
                    // in the stage 0, the starter is in the ground:
                    // but busy
                    if(versus.stage == 0) 
                    {
                        if(stBou.busy) 
                        {
                            EndConflict(versus, true);
                            continue; 
                        }
                    }

                    // Stage 0 halts both sides, gives the match a defensive pose according to its
                    // type and what it holds, and sends the starter walking to an attack spot.
                    if(versus.stage == 0) 
                    {
                        // go closer
                        stBou.halt();
                        veBou.halt();

                        // change act
                        if(veBou.type == BelviRen.BouType.Animal) { veBou.act("menace", 0, false); }
                        else if(veBou.holding == null) { veBou.act("afraid", 0, false); }
                        else { veBou.act("angry", 0, false); }

                        // calculate distance ideal
                        float dist = stBou.Width/2;
                        // The spot sits half the starter's width plus its attack distance from the
                        // match, on the starter's side.
                        float stRange = stBou.getAttackDistance();
                        float diff = veBou.x - stBou.x;         // 20 - 0
                        
                        // Example: starter at x 0, match at 20, width 4 and attack distance 3 give
                        // diff 20, so the spot is 20 - 5 = 15.
                        versus.position = veBou.x + (diff < 0 ? dist + stRange : -(dist + stRange));
                        // A spot past the left bound of subarea 0 or the right bound of subarea 3
                        // is moved to the other side of the match, 25 in the example.
                        if(versus.position < stage.subarea[0].x || versus.position > stage.subarea[3].width) {
                            versus.position = veBou.x + (diff < 0 ? -(dist + stRange) : dist + stRange);
                        }
                            
                        stBou.halt();
                        stBou.walkX(versus.position);
                        versus.stage = 1;
                    }

                    // Stage 1 moves on once the starter has stopped walking within 0.1 of the
                    // spot; stopping anywhere else sends it back to stage 0 to pick a new spot.
                    if(versus.stage == 1)
                    {
                        // check distance.. if close start fight
                        float dist = Mathf.Abs(stBou.x - versus.position);
                        if(stBou.doing != "walk" && dist <= 0.1f)
                        {
                            
                            stBou.lookAt(veBou);
                            stBou.act("idle");
                            versus.stage = 2;
                        }
                        else if(stBou.doing != "walk") { versus.stage = 0; }    // otherwise go back to stage 0
                    }
                    else if(versus.stage == 2)                          // FILTRAR SI L'UN D-ELLS MORI, i sortir del bucle
                    {
                        // A fighter going down or the starter becoming busy ends the fight without
                        // revival.
                        if(stBou.health < 1 || veBou.health < 1 || stBou.busy) 
                        { 
                            EndConflict(versus, true);
                            continue; 
                        }
                        // While an attack is running, wait stays set until the attacker's
                        // callAfter clears it; meanwhile the fight only ends early if protagonists
                        // outnumber antagonists more than two to one, for example 3 against 1.
                        if(versus.wait) 
                        { 
                            if(TotalProts > (TotalAntas*2))      // this actually stops the conflict
                            {
                                EndConflict(versus, (stBou.health < 1 || veBou.health < 1)); // if someone in conflict dies
                            }
                            continue; 
                        }

                        // When the match holds something, no attack is scheduled on this pass.
                        stBou.lookAt(veBou);
                        veBou.lookAt(stBou);
                        
                        //  .
                        //  . APPLY (unarmed) ANIMATION (calling bump function):
                        //  .
                        if(veBou.holding == null)
                        {
                            // FACE A FACE: SPIDER TRYING TO DEFEND ITSELF
                            veBou.act("afraid", 0, true);
                            stBou.act("idle", 0, true);
                            
                            // Against an animal either side attacks, each with chance 49 of 99
                            // from ShouldI(50).
                            if(veBou.type == BelviRen.BouType.Animal) // 50/50
                            {
                                if(ShouldI(50))
                                {
                                    var veobou = veBou;
                                    // The attacker gets two hooks: callBefore schedules the other
                                    // side's flinch through feelAfter, delayed by the attacker's
                                    // attack duration, and callAfter clears wait and applies hurt.
                                    // Setting wait before the attack act keeps the fight idle in
                                    // stage 2 until callAfter runs.
                                    veobou.callBefore = () => 
                                    {
                                        if(stBou.health > 0) { feelAfter(veobou.getAttackDuration(), stBou, "flinch", "idle"); }
                                        return true;
                                    };
                                    if(stBou.health == 0) { stBou.act("faint", 0, false); }
                                    veBou.callAfter = () => {
                                        if(stBou.health == 0) { versus.stage = 3; }
                                        
                                        versus.wait = false;
                                        hurt(stBou, versus);
                                        return true;
                                    };
                                    EveryoneLook(veBou.gameObject, true);
                                    versus.wait = true;
                                    veBou.act("attack", 1, false);
                                    versus.direction = 2;
                                    Logger.log(veBou.title + " attacked " + stBou.title);

                                }
                                else
                                {
                                    var stbou = stBou;
                                    stbou.callBefore = () => 
                                    {
                                        if(veBou.health > 0) { feelAfter(stbou.getAttackDuration(), veBou, "flinch", "idle"); }
                                        return true;
                                    };
                                    if(veBou.health == 0) { veBou.act("faint", 0, false); }
                                    stBou.callAfter = () => {
                                        if(veBou.health == 0) { versus.stage = 3; }

                                        versus.wait = false;
                                        hurt(veBou, versus);
                                        return true;
                                    };
                                    EveryoneLook(stBou.gameObject, true);
                                    versus.wait = true;
                                    stBou.act("attack", 1, false);
                                    versus.direction = 1;
                                    Logger.log(stBou.title + " attacked " + veBou.title);
                                }
                            }
                            else if(veBou.type == BelviRen.BouType.Protagonist) // always damaged
                            {
                                // A protagonist match is always the one attacked, and it flinches
                                // into afraid instead of idle.
                                var stbou = stBou;
                                stbou.callBefore = () => 
                                {
                                    if(veBou.health > 0) { feelAfter(stbou.getAttackDuration(), veBou, "flinch", "afraid"); }
                                    return true;
                                };
                                // A victim already at health 0 is shown fainting before the attack
                                // starts.
                                if(veBou.health == 0) { veBou.act("faint", 0, false); }
                                stBou.callAfter = () => {
                                    if(veBou.health == 0) { versus.stage = 3; }

                                    versus.wait = false;
                                    hurt(veBou, versus);
                                    return true;
                                };
                                EveryoneLook(stBou.gameObject, true);
                                versus.wait = true;
                                stBou.act("attack", 1, false);
                                versus.direction = 1;
                                Logger.log(stBou.title + " attacked " + veBou.title);

                            }
                            else if(veBou.type == BelviRen.BouType.Antagonist)
                            {
                                // FACE A FACE: SPIDER REACTS SOMEWAHT SCARED
                                if(ShouldI(50))
                                {
                                    // Between antagonists either side may attack, with the same
                                    // roughly even odds.
                                    var veobou = veBou;

                                    veobou.callBefore = () => {
                                        if(stBou.health > 0) { feelAfter(veobou.getAttackDuration(), stBou, "flinch", "idle"); }
                                        return true;
                                    };
                                    if(stBou.health == 0) { stBou.act("faint", 0, false); }

                                    veBou.callAfter = () => {
                                        if(stBou.health == 0) { versus.stage = 3; }
                                        
                                        versus.wait = false;
                                        hurt(stBou, versus);
                                        return true;
                                    };
                                    EveryoneLook(veBou.gameObject, true);
                                    versus.wait = true;
                                    veBou.act("attack", 1, false);
                                    versus.direction = 2;
                                    Logger.log(veBou.title + " attacked " + stBou.title);

                                }
                                else
                                {
                                    var stbou = stBou;
                                    stbou.callBefore = () => {
                                        UnityEngine.Debug.Log(veBou.name + " is ATTACKING " + stBou.name);
                                        if(veBou.health > 0) { feelAfter(stbou.getAttackDuration(), veBou, "flinch", "idle"); }
                                        return true;
                                    };
                                    if(stBou.health == 0) { stBou.act("faint", 0, false); }
                                    stBou.callAfter = () => {
                                        versus.wait = false;
                                        hurt(veBou, versus);
                                        return true;
                                    };
                                    EveryoneLook(stBou.gameObject, true);
                                    versus.wait = true;
                                    stBou.act("attack", 1, false);
                                    versus.direction = 1;
                                    Logger.log(stBou.title + " attacked " + veBou.title);
                                }
                            }
                        }
                        
                    }
                    else if(versus.stage == 3)
                    {
                        
                        // The side still standing logs the win and goes idle, then the fight ends
                        // without revival and counts are refreshed.
                        if(stBou.health < 1) { Logger.log(veBou.title + " won the Conflict."); veBou.act("idle", 0, true); }
                        else if(veBou.health < 1) { Logger.log(stBou.title + " won the Conflict."); stBou.act("idle", 0, true); }
                        EndConflict(versus, true);
                        UpdateCount();
                        continue;
                    }

                }
            }
            // mood: 0 -> reaction, 1 -> sleep, 2 -> freeze
            
            foreach (BeyBou bb in bbs)
            {
                // Every record reacts each tick, including those in fights, where DoReaction
                // returns early for records with a target.
                DoReaction(bb);
            }

            // The tick length matches the least time between fight steps.
            yield return new WaitForSeconds(reactionDelay);
        }
        yield return null;
    }

    
    /// <summary>
    /// Runs the presence check on its own schedule and handles keys: Escape quits, Tab switches
    /// between touch UI and Screen in manual mode or shows the slot grid, and Return resets the
    /// stage.
    /// </summary>
    public void Update()
    {
        // Time-based rather than frame-based, so removals happen every wait seconds whatever the
        // frame rate.
        if(Time.time > nextCheck) 
        { 
            RefreshBous();
            nextCheck = Time.time + wait;
        }
        if(Input.GetKeyUp(KeyCode.Escape)) { Application.Quit(); return; }
        if(Input.GetKeyUp(KeyCode.Tab))
        {
            if(BelviRen.Settings.isManual)
            {
                // In manual mode Tab swaps which of the touch UI and Screen is active.
                if(TouchUI.gameObject.activeSelf) { TouchUI.SetActive(false); Screen.SetActive(true); } else { TouchUI.SetActive(true); Screen.SetActive(false); }
            }
            else if(slotGrid != null) {slotGrid.Show();}
        }
        else if(Input.GetKeyUp(KeyCode.Return)) {Reset();}
    }
}
