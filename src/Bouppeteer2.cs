/*
 * Turns slot reports into a live stage of characters and items, and keeps them acting on their own
 * between reports. UpdateSlots matches the reported ids against its BeyBou records. It removes
 * objects whose id has been missing for longer than wait seconds, copies new ids from the
 * CatalogLoader and places them on the stage, then starts the React coroutine. React runs every
 * reactionDelay seconds while stageIsActive is set. On each tick it picks a musician when
 * instruments are held, steps each Conflict through approach, attack and resolution, and calls
 * DoReaction for every record. The shared state is the bbs list, the conflicts list, the
 * Instruments list with WhoIsPlaying and WhatIsPlaying, the Total counters refreshed by
 * UpdateCount, and the Mood component on mood. Awake adds that Mood and the catalog, so it must
 * run before anything else here.
 */
using BelviRen;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using AwaitExtensions;

public class Bouppeteer2 : MonoBehaviour
{
    /// <summary>
    /// Receives placed and took calls for every object that enters or leaves, and supplies the
    /// subarea bounds used for walking targets.
    /// </summary>
    public Stage2 stage;
    public Camera mainCamera;
    public EditorManager manualInserter;
    /// <summary>
    /// Set by UpdateSlots the first time it runs so React is started once; nothing shown clears it,
    /// so the loop keeps running after Reset.
    /// </summary>
    private bool stageIsActive = false;
    /// <summary>
    /// Grace period in seconds that a record's id may be missing from reports before its object is
    /// taken off the stage.
    /// </summary>
    public float wait = 1;
    /// <summary>
    /// Both the React tick period and the minimum time between two steps of the same Conflict.
    /// </summary>
    public float reactionDelay = 1;

    [System.Serializable]
    public class BeyBou
    {
        public int id;
        public float lastSeen;
        public GameObject go;
        public BeyBou target;
    }

	/// <summary>
	/// WhoIsPlaying is the holder of the instrument chosen by SwitchPlayer; while it is set,
	/// conflicts are paused and others dance instead.
	/// </summary>
	private Entity WhoIsPlaying;
	/// <summary>
	/// Index into Instruments of the current musician, -1 when none has been picked.
	/// </summary>
	private int WhatIsPlaying = -1;
	private List<Instrument> Instruments = new List<Instrument>();

	private List<BeyBou> bbs = new List<BeyBou>();
	/// <summary>
	/// Object whose Mood component decides behaviour: mood 0 is the normal state, any other value
	/// makes entities repeat its animation.
	/// </summary>
	private GameObject mood;
	private CatalogLoader Catalog;

	/// <summary>
	/// Healthy members per type as counted by UpdateCount; TotalGood is protagonists plus animals,
	/// and the reaction rules compare these numbers.
	/// </summary>
	private int TotalProts = 0;
	private int TotalAnims = 0;
	private int TotalAntas = 0;
	private int TotalGood = 0;

	/// <summary>
	/// A null argument creates a new object with a fresh Mood and only halts everyone, leaving
	/// conflicts running. Otherwise all conflicts end first, then everyone halts in mood 0, or
	/// switches to the mood's animation for any other mood.
	/// </summary>
	public void ApplyMood(GameObject moo)
	{
		if (moo == null)
		{
			moo = new GameObject("j");
			moo.AddComponent<Mood>();
			mood = moo;
			EveryoneMood();
			return;
		}

		mood = moo;
		EndAllConflicts();
		Mood m = mood.GetComponent<Mood>();

		if (m.mood == 0)
		{
			EveryoneMood();
		}
		else
		{
			EveryoneMood(m.animation);
		}
	}

	public void Awake()
	{
		// The mood object starts as this object, so every mood lookup finds a component before
		// ApplyMood is called.
		mood = this.gameObject;
		mood.AddComponent<Mood>();
		mainCamera.backgroundColor = Colors.main;
        
        Catalog = this.gameObject.AddComponent<CatalogLoader>();
    }
    
	/// <summary>
	/// Returns the first record whose object is go, skipping the except record, or null when none
	/// matches.
	/// </summary>
	private BeyBou FindBeyBou(GameObject go, BeyBou except = null)
	{
		foreach (BeyBou b in bbs)
		{
			if (b != except && b != null && b.go != null && b.go == go)
			{
				return b;
			}
		}
		return null;
	}

	// Conflicts.
	public class Conflict
	{
		public int stage;
		public BeyBou starter;
		public BeyBou match;
		public float last;
		public int direction;
		public bool wait;
	}

	private List<Conflict> conflicts = new List<Conflict>();

	/// <summary>
	/// Links the two records through target, so DoReaction leaves them alone, and turns them to
	/// face each other. Both objects are expected to carry an Entity. last starts at 0, so the
	/// first React tick after reactionDelay seconds steps the conflict at once.
	/// </summary>
	private void StartConflict(BeyBou who, BeyBou against)
	{
		if (who == null || against == null)
		{
			return;
		}
		Conflict c = new Conflict();

		c.last = 0;
		c.stage = 1;
		c.starter = who;
		c.match = against;
		who.target = against;
		against.target = who;
        
        Entity starter = who.go.GetComponent<Entity>();
        Entity match = against.go.GetComponent<Entity>();
        
        starter.lookAt(match);
        match.lookAt(starter);

		conflicts.Add(c);
	}

	private void EndConflict(BeyBou participant)
	{
		// A copy is iterated because EndConflict(Conflict) removes entries from the list; every
		// conflict the record takes part in is ended, not only the first.
		foreach (Conflict c in conflicts.ToArray())
		{
			if (c.starter == participant || c.match == participant)
			{
				EndConflict(c);
			}
		}
	}

	private void EndConflict(Conflict which)
	{
		// Setting last to -1 makes React skip this conflict if it is still holding it in its copy
		// of the list.
		which.last = -1;
		which.starter.target = null;
		which.match.target = null;
		conflicts.Remove(which);
	}

	/// <summary>
	/// Conflicts whose objects were destroyed are dropped. With against None every conflict ends;
	/// otherwise only those where either side is of that type. Example: when an animal arrives,
	/// EndAllConflicts(Protagonist, true) ends antagonist-versus-protagonist fights, and each
	/// starter left without a target searches again; SearchAndEngage prefers animals once
	/// TotalAnims is above 0.
	/// </summary>
	private void EndAllConflicts(BouType against = BouType.None, bool findNewTargets = false)
	{
		foreach (Conflict c in conflicts.ToArray())
		{
			if (c.starter.go == null || c.match.go == null)
			{
				conflicts.Remove(c);
				continue;
			}
			Bou a = c.starter.go.GetComponent<Bou>();
			Bou b = c.match.go.GetComponent<Bou>();
			if (against == BouType.None || a.type == against || b.type == against)
			{
				c.starter.target = null;
				c.match.target = null;
				conflicts.Remove(c);
			}
			if (findNewTargets && c.starter.target == null)
			{
				SearchAndEngage(c.starter);
			}
		}
	}

	/// <summary>
	/// Reuses the first record that is free or whose object was destroyed, resetting it, and
	/// appends a new record only when none qualifies; the result has id 0 and no object.
	/// </summary>
	public BeyBou GetFreeBeyBou()
	{
		BeyBou b = null;
		for (int i = 0; i < bbs.Count; i++)
		{
			b = bbs[i];
			if (b.id == 0 || b.go == null)
			{
				b.id = 0;
				b.go = null;
				b.lastSeen = Time.time;
				return b;
			}
		}
		b = new BeyBou();
		b.id = 0;
		b.lastSeen = Time.time;
		b.go = null;
		bbs.Add(b);
		return b;
	}
     
	/// <summary>
	/// slots holds the reported ids, and zero entries are ignored when adding. Called with no
	/// arguments, it clears every occupied record.
	/// </summary>
	public void UpdateSlots(int count = 0, int[] slots = null, string error = null)
	{
        // Empty report: each occupied record ends its conflicts, is taken off the stage and freed,
        // but stays in the list; the instruments and musician are forgotten too.
        if (count < 1 || slots == null)
        {
           foreach (BeyBou bb in bbs)
           {
               if (bb != null && bb.id != 0)
              {
                   if (bb.go != null)
                  {
                       EndConflict(bb);
                       stage.took(bb.go);
                       bb.go = null;
                   }
                   bb.id = 0;
                   bb.lastSeen = 0;
               }
           }
           Instruments.Clear();
           WhoIsPlaying = null;
           slots = new int[0];
           return;
        }
        // A mismatch is only logged; slots, not count, drives the rest of the pass.
        if (count != slots.Length)
        {
            Debug.LogWarningFormat("Unexpected@Bouppeteer.UpdateSlots: The count ({0}) doesn't match the number of slots given ({1})", count, slots.Length);
        }
        
        int bbsAlive = 0;
        for (int i = 0; i < bbs.Count; i++)
        {
            if (bbs[i] != null)
            {
                if (bbs[i].go != null)
                {
                    bbsAlive += 1;
                }
            }
        }
        
        if (bbs.Count < count)
        {
            for (int i = bbsAlive; i < count; i++)
            {
                BeyBou bb = new BeyBou();
                bb.id = 0;
                bb.lastSeen = Time.time;
                bb.go = null;
                bbs.Add(bb);
            }
        }
        
		// Each id matched by an existing record is removed once, so what remains are the new ids.
		// An id listed twice with one record left for it stays once and gets a second copy.
		List<int> freeIds = new List<int>(slots);
		string name = string.Empty;
		int initialBBsLength = bbs.Count;
		// Counts slots with a live object; new records are appended while the list is shorter than
		// the report, e.g. 2 occupied and count 5 adds 3.
		for (int i = 0; i < bbs.Count; i++)
		{
			BeyBou bb = bbs[i];
			// Free records take no part in matching.
			if (bb.id == 0 && bb.go == null)
			{
				if (bbsAlive > slots.Length)
				{
					bb = null;
				}
				continue;
			}
			// The record's id is missing from this report. Removal waits until lastSeen + wait has
			// passed: with wait 1 and lastSeen 10.0, a report at 10.5 keeps the object and one at
			// 11.2 removes it.
			if (freeIds.IndexOf(bb.id) == -1)
			{
				if (bb.lastSeen + wait < Time.time)
				{
					if (bb != null && bb.go != null)
					{
						Bou b = bb.go.GetComponent<Bou>();
						if (b != null)
						{
                            name = b.title;
                            // A held, unlocked item is dropped by its holder and hidden. An
                            // instrument is also stopped and removed from Instruments, and when
                            // the last one goes the musician is cleared and everyone stops.
                            if (b.isItem)
							{
							    Item item = b.GetComponent<Item>();
								if (item != null)
								{
									if (item.Holder != null)
									{
										if (!item.Locked)
										{
											Entity h = item.Holder.GetComponent<Entity>();
											if (h != null)
											{
												h.drop();
												item.show(false);
											}
                                            Instrument instrument = item.GetComponent<Instrument>();
											if (instrument != null)
											{
												if (instrument.isPlaying)
												{
													instrument.play(false);
												}
												Instruments.Remove(instrument);
												if (Instruments.Count == 0)
												{
													WhoIsPlaying = null;
													EveryoneStop();
												}
											}
										}
									}
								}
							}
							else if (b.isEntity)
							{
							    // Entities leave their conflicts first. A protagonist's held
							    // instrument is removed, and if it was the musician a new index is
							    // drawn, or -1 when none remain, before it drops the item.
							    EndConflict(bb);
							    if (b.type == BouType.Protagonist)
								{
							        Entity e = b.GetComponent<Entity>();
									if (e != null)
									{
										Item h = e.holding;
										if (h != null)
										{
											Instrument instrument = h.GetComponent<Instrument>();
											if (instrument != null)
											{
												Instruments.Remove(instrument);
												if (e == WhoIsPlaying)
												{
													int c = Instruments.Count;
													WhatIsPlaying = (c == 0) ? -1 : UnityEngine.Random.Range(0, c);
												}
											}	
                                           e.drop();
                                       }
								   }
								}
							}

							Logger.log(name + " removed.");
							// The stage is told before the record is freed, while bb.go still
							// refers to the object.
							stage.took(bb.go);
							bb.id = 0; // Ready for a new one.
							bb.go = null;
							bb.lastSeen = 0;
						}
					}
				}
			}
			else
			{
				// The id is still present, so it is consumed from freeIds and the record's grace
				// timer restarts.
				freeIds.Remove(bb.id);
				bb.lastSeen = Time.time;
			}
		}
		if (initialBBsLength < bbs.Count)
		{
			for (int i = initialBBsLength; i < bbs.Count; i++)
			{
				bbs.Remove(null);
			}
		}
		// Adding pass: every remaining nonzero id gets a record, reused or appended.
		for (int i = 0; i < freeIds.Count; i++)
		{
			if (freeIds[i] != 0)
			{
				BeyBou bb = GetFreeBeyBou();
                bb.lastSeen = Time.time;
				name = "Unknown (" + bb.id + ")";

				int newId = freeIds[i];
                // When no object comes back, the record still claims the id with a null object, so
                // later reports match it and do not copy it again; GetFreeBeyBou may still hand
                // that record out for another id.
                Bou newObject = Catalog.copyBou(newId);
				if (newObject == null)
				{
                    bb.id = newId;
					bb.go = null;

				}
				else
				{
					if (newObject != bb.go)
					{
						if (bb.go != null)
						{
							Entity e = bb.go.GetComponent<Entity>();
							if (e != null)
							{
								e.halt();
								e.stopAllActions();
								e.Remove(false);//not a removal from play but rather translation from one object to another
							}
						}
						bb.id = newId;
						bb.go = newObject.gameObject;
                        bb.lastSeen = Time.time;

                        Bou b = newObject.GetComponent<Bou>();
                        name = b.title;
		
						// type is 1 for protagonists and animals and 2 for antagonists, and
						// selects which crowd reaction runs below; doReact goes to stage.placed
						// and is false when a new item goes straight to a holder.
						int type = 0;
						bool doReact = true;
						if (b.isItem)
						{
							Item item = bb.go.GetComponent<Item>();

							// The most recently seen healthy protagonist with empty hands; with
							// none, the item is animated on its own.
							BeyBou bbHolder = LastOfType(BouType.Protagonist, true);
							Entity holder = null;
							
							if (bbHolder == null)
							{
							    // No Holders. Animate.
							    item.setPuff(true);
							}
							Mood mood = this.mood.GetComponent<Mood>();
							// Hand-off happens only in mood 0. An instrument is used by the
							// holder, who switches to play, and joins Instruments so the next
							// React tick picks a musician. An idle object with at least one power
							// is used once, since the loop breaks after the first power; any other
							// object is simply held.
							if (bbHolder != null && bbHolder.go != null && mood.mood == 0)
							{
							    holder = bbHolder.go.GetComponent<Entity>();

								if (holder != null)
								{
									if (b.type == BouType.Instrument)
									{
										Instrument instrument = b.GetComponent<Instrument>();
										instrument.use(holder);
										holder.halt("play");
										doReact = false;
										Instruments.Add(instrument);
									} else if (b.type == BouType.Object)
									{
										BelviRen.Object o = b.GetComponent<BelviRen.Object>();
										
										if (o != null)
										{
											if (o.idle)
											{
												foreach (BelviRen.Object.Power pow in o.powers)
												{
													item.use(holder);
													holder.act("use", 0, true);
													break;
												}
											} else {
												item.hold(holder);
											}
										}
										doReact = false;
									}
								}
							}
						}
						else if (b.isEntity)
						{
							if (b.type == BouType.Protagonist)
							{
							    b.order = 3;
							    type = 1;
							}
							else if (b.type == BouType.Animal)
							{
							    b.order = 1;
							    type = 1;
							    
							    // An arriving animal clears the targets of every protagonist in a
							    // conflict and its opponent; the Conflict entries themselves are
							    // removed later by EndAllConflicts.
							    foreach (BeyBou cBb in bbs)
								{
									if (cBb != null && cBb.go != null)
									{
										if (cBb.target != null)
										{
    									    Bou cB = cBb.go.GetComponent<Bou>();
    									    if (cBb != null && cB.type == BouType.Protagonist)
    									    {
        									    cBb.target.target = null;
        									    cBb.target = null;
    									    }
										}
									}
								}
							}
							else if (b.type == BouType.Antagonist)
							{
							    b.order = 2;
							    type = 2;
							}
							
							Mood mood = this.mood.GetComponent<Mood>();
							// In a non-zero mood the newcomer joins the mood animation; otherwise
							// it reacts at once instead of waiting for the next tick.
							if (mood.mood != 0)
							{
								Entity e = newObject.GetComponent<Entity>();
								if (e != null)
								{
									e.stopAllActions();
									e.act(mood.animation, 0, true);
								}
							} else {
							    DoReaction(bb);
							}
						}
						Logger.log(name + " added.");
						stage.placed(bb.go, doReact);

						// Mood 0: an animal ends protagonist conflicts and frees their starters to
						// search again. If music is playing, the newcomer turns to the musician
						// and dances. Otherwise the healthy, untargeted entities already present
						// react to it.
						if (b.isEntity)
						{
						    Entity e = newObject.GetComponent<Entity>();
							Mood mood = this.mood.GetComponent<Mood>();
							if (mood.mood > 0)
							{
								e.stopAllActions();
								e.act(mood.animation, 0, true);
							}
							else
							{
								if (b.type == BouType.Animal)
								{
									EndAllConflicts(BouType.Protagonist, true);
								}
								if (WhoIsPlaying != null)
								{
									if (WhoIsPlaying.gameObject != bb.go)
									{
									    Bou cB = WhoIsPlaying.GetComponent<Bou>();
									    e.Turn(cB.x < b.x);
										e.act("dance", 0, true);
									}
								}
								else
								{
									if (type == 1)
									{
										// reaction for the protagonist or animal
										foreach (BeyBou rbb in bbs)
										{
											if (rbb != null && rbb != bb)
											{
												if (rbb.go != null)
												{
													Bou rb = rbb.go.GetComponent<Bou>();
													if (rb != null && rb.isEntity)
													{
														if (rbb.target == null)
														{
															if (rb.type == BouType.Protagonist || rb.type == BouType.Animal)
															{
															    Entity rbe = rb.GetComponent<Entity>();
																if (rbe.health >= 1)
																{
																	rbe.halt();
	    															rbe.lookAt(b);
																	// Random.Range with int arguments excludes the upper
																	// bound, so these laugh 1 or 2 times.
																	rbe.act("laugh", Mathf.FloorToInt(Random.Range(1, 3)));
																}
															}
															else if (rb.type == BouType.Antagonist)
															{
															    Entity rbe = rb.GetComponent<Entity>();
																if (rbe.health >= 1)
																{
																	rbe.halt(); 
	    															rbe.lookAt(b);
																	rbe.act("idle");
																}
															}
														}
													}
												}
											}
										}
									}
									else if (type == 2)
									{
										// reaction for the antagonist
										foreach (BeyBou rbb in bbs)
										{
											if (rbb != null && rbb != bb)
											{
												if (rbb.go != null)
												{
													Bou rb = rbb.go.GetComponent<Bou>();
													if (rb != null && rb.isEntity)
													{
														if (rbb.target == null)
														{
															if (rb.type == BouType.Protagonist)
															{
											                    Entity rbe = rb.GetComponent<Entity>();
																if (rbe.health >= 1)
																{
																	rbe.halt();
    															rbe.lookAt(b);
																	rbe.act("startled", 1);
																	// The counts date from the last UpdateCount, which
																	// runs after this pass, so the new antagonist is not
																	// yet included. With 2 good and 1 antagonist before
																	// it arrives, 2 <= 1 fails and the protagonist turns
																	// angry instead of afraid.
																	if (TotalGood <= TotalAntas)
																	{
																	    rbe.lookAt(b);
																		rbe.nextAction = "afraid";
																	}
																	else
																	{
																	    rbe.lookAt(b);
																		rbe.nextAction = "angry";
																	}
																}
															}
															else if (rb.type == BouType.Animal)
															{
																Entity rbe = rb.GetComponent<Entity>();
																if (rbe.health >= 1)
																{
																	rbe.halt(); 
	    															rbe.lookAt(b);
																	rbe.act("startled", 1);
																	if (TotalGood <= TotalAntas)
																	{
																	    rbe.lookAt(b);
																		rbe.nextAction = "afraid";
																	}
																	else
																	{
																	    rbe.lookAt(b);
																		rbe.nextAction = "menace";
																	}
																}
															}
															else if (rb.type == BouType.Antagonist)
															{
												                    Entity rbe = rb.GetComponent<Entity>();
																if (rbe.health >= 1)
																{
																	rbe.halt();
    															rbe.lookAt(b);
																	rbe.act("idle");
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		// Counts are refreshed after all additions so the next React tick sees them.
		UpdateCount();
		
		if (!this.stageIsActive)
		{
		    // Stopping by name before starting prevents a second React loop from running alongside
		    // the first.
		    StopCoroutine("React");
		    this.stageIsActive = true;
			StartCoroutine("React");
		}
	}

	public void Reset()
	{
		// Conflicts end before the records are freed so no target links survive; the counters are
		// zeroed because the list is about to be emptied.
		EndAllConflicts();
		conflicts.Clear();
		foreach (BeyBou bb in bbs)
		{
		    if (bb != null && bb.id != 0)
		    {
		        if (bb.go != null)
		        {
			        stage.took(bb.go);
		            bb.go = null;
		        }
		        bb.id = 0;
		        bb.lastSeen = 0;
		    }
		}
		TotalProts = 0;
		TotalAnims = 0;
		TotalAntas = 0;
		TotalGood = 0;
        stage.Clear();
		bbs.Clear();
		// With no arguments, UpdateSlots takes its empty-report path, which clears the now empty
		// list and lets go of the instruments.
		UpdateSlots();
	}

	/// <summary>
	/// Among occupied, healthy entities of the type, returns the one with the latest lastSeen, the
	/// first on ties. With onlyFree, entities holding something are passed over and do not block an
	/// older free one.
	/// </summary>
	public BeyBou LastOfType(BouType type, bool onlyFree = false)
	{
		BeyBou lB = null;
		foreach (BeyBou bb in bbs)
		{
			if (bb.id != 0 && bb.go != null)
			{
				Entity e = bb.go.GetComponent<Entity>();
				if (e != null)
				{
					if (e.type == type)
					{
						if ((lB == null || lB.lastSeen < bb.lastSeen) && e.health >= 1)
						{
							if (onlyFree)
							{
								// Find if holding something
								Entity be = bb.go.GetComponent<Entity>();
								if (be != null && be.holding == null)
								{
									lB = bb;
								}
							}
							else
							{
								lB = bb;
							}
						}
					}
				}
			}
		}
		return lB;
	}

	/// <summary>
	/// Picks uniformly among occupied records of the type, ignoring health; returns null when there
	/// are none.
	/// </summary>
	public BeyBou RandomOfType(BouType type)
	{
		List<BeyBou> found = new List<BeyBou>();
		int pick;
		foreach (BeyBou bb in bbs)
		{
			if (bb.id != 0 && bb.go != null)
			{
				Bou e = bb.go.GetComponent<Bou>();
				if (e != null)
				{
					if (e.type == type)
					{
						found.Add(bb);
					}
				}
			}
		}
		if (found.Count == 0)
		{
			return null;
		}
		pick = Random.Range(0, found.Count);

		return found[pick];
	}

	/// <summary>
	/// Objects without an Entity, such as items, always count; entities count only while health is
	/// above 0 unless includeFainted is set.
	/// </summary>
	public int CountBous(BouType type, bool includeFainted = false)
	{
		int count = 0;

		foreach (BeyBou bb in bbs)
		{
			if (bb.id != 0 && bb.go != null)
			{
				Bou e = bb.go.GetComponent<Bou>();
				if (e.type == type)
				{
					Entity eB = bb.go.GetComponent<Entity>();
					if (eB == null || includeFainted || eB.health > 0)
					{
						count++;
					}
				}
			}
		}

		return count;
	}


	public void UpdateCount()
	{
		TotalProts = CountBous(BouType.Protagonist);
		TotalAnims = CountBous(BouType.Animal);
		TotalAntas = CountBous(BouType.Antagonist);
		TotalGood = TotalProts + TotalAnims;
	}

	/// <summary>
	/// Returns how many matching others stand right of who minus how many stand left, with equal x
	/// counted as right. For example, 1 left and 3 right gives 2. An animal uses a negative result
	/// to turn toward the antagonists.
	/// </summary>
	public int FindCrowd(BeyBou who, BouType filter = BouType.None)
	{
		if (who == null || who.go == null)
		{
			return 0;
		}
		Bou myBou = who.go.GetComponent<Bou>();
		if (myBou == null)
		{
			return 0;
		}
		int lefty = 0;
		int righty = 0;
		foreach (BeyBou bb in bbs)
		{
			if (bb != null && bb != who && bb.go != null)
			{
				Bou b = bb.go.GetComponent<Bou>();
				if (b != null)
				{
					if (filter == BouType.None || filter == b.type)
					{
						if (b.x < myBou.x)
						{
							lefty++;
						}
						else
						{
							righty++;
						}
					}
				}
			}
		}
		return righty-lefty;
	}

	public void EveryoneLook(GameObject what)
	{
		// Only in mood 0 and only toward an entity; every other healthy entity turns by comparing
		// its x with the target's.
		Mood moody = mood.GetComponent<Mood>();
		if (what == null || (moody != null && moody.mood != 0))
		{
			return;
		}
		Bou b = what.GetComponent<Bou>();
		if (b == null || !b.isEntity)
		{
			return;
		}
		foreach (BeyBou bb in bbs)
		{
			if (bb != null && bb.go != null && bb.go != what)
			{
				Entity e = bb.go.GetComponent<Entity>();
				if (e != null)
				{
					if (e.health >= 1)
					{
                        e.Turn(b.x < e.x);
					}
				}
			}
		}
	}

	/// <summary>
	/// Entities not already doing then are stopped and halted into it, and the items they hold are
	/// collected. With a non-empty then, collected items are dropped. Because this sits inside the
	/// outer loop, earlier items come up again on each record, and the Holder check keeps them from
	/// being dropped twice.
	/// </summary>
	public void EveryoneMood(string then = "")
	{
		List<Item> droped = new List<Item>();
		foreach (BeyBou bb in bbs)
		{
			if (bb != null && bb.go != null)
			{
				Entity e = bb.go.GetComponent<Entity>();
				if (e != null)
				{
				    if (e.doing != then)
				    {
                		e.stopAllActions();
    					e.halt(then);
    					Item h = e.holding;
    					if (h != null)
    					{
    						droped.Add(h);
    					}
				    }
				}
				if (then.Length > 0)
				{
					foreach (Item item in droped)
					{
						if (item.Holder != null)
						{
							item.drop(false);
						}
					}
				}
			}
		}
	}

	public void EveryoneStop(string then = "", BeyBou except = null, bool includeMusicians = false)
	{
		Mood moody = mood.GetComponent<Mood>();
		// Outside mood 0 this does nothing.
		if (moody.mood != 0)
		{
			return;
		}
		
		foreach (BeyBou bb in bbs)
		{
			if (bb != null && bb.go != null)
			{
				if (bb != except)
				{
					Entity e = bb.go.GetComponent<Entity>();
					if (e != null)
					{
						// Fainted entities holding an instrument keep playing while someone else
						// is the musician; everyone else, including healthy musicians, is stopped
						// and given then when it is not empty.
						if (e.health < 1 && e.holding != null)
						{
							if (WhoIsPlaying != null && bb.go != WhoIsPlaying.gameObject)
							{
								Instrument i = (e.holding == null) ? null : e.holding.GetComponent<Instrument>();
								if (i != null)
								{
									e.act("play"); // Only for fainted ones
								}
							}
						}
						else
						{
							e.stopAllActions();
							e.halt();
							if (then.Length > 0)
							{
								e.act(then);
							}
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Finds the record of except to pass on; if except is null or has no record, no one is spared.
	/// </summary>
	public void EveryoneStop_Entity(string then = "", Entity except = null, bool includeMusicians = false)
	{
	    foreach (BeyBou bb in bbs)
		{
			if (except != null && bb.go == except.gameObject)
			{
			    EveryoneStop(then, bb, includeMusicians);
			    return;
			}
		}
	    EveryoneStop(then, null, includeMusicians);
	}

	private bool IsIn(Entity who, int where)
	{
		if (who == null)
		{
			return false;
		}
		// The subarea's width is compared as its right-edge coordinate.
		return who.x >= stage.subarea[where].x && who.x <= stage.subarea[where].width;
	}

	private bool IsBetween(Entity who, int start, int end)
	{
		if (who == null)
		{
			return false;
		}
		// Spans from the start subarea's x to the end subarea's width.
		return who.x >= stage.subarea[start].x && who.x <= stage.subarea[end].width;
	}

	private float GetRandomXIn(int where)
	{
		// Picks a random x across one subarea, with width used as the right edge as in IsIn.
		return Random.Range(stage.subarea[where].x, stage.subarea[where].width);
	}

	private bool ShouldI(float threshold)
	{
		// Random.Range with int arguments returns 1 to 99, so ShouldI(20) is true for 1–19, about
		// 19%, and each call draws anew.
		return Random.Range(1, 100) < threshold;
	}

	private void SearchAndEngage(BeyBou who)
	{
		// Counts are refreshed first so the choice between animals and protagonists is current.
		// RandomOfType ignores health, so a fainted pick means no conflict starts this time.
		UpdateCount();
		BeyBou against = null;
		if (TotalAnims > 0)
		{
			against = RandomOfType(BouType.Animal);
		}
		else
		{
			against = RandomOfType(BouType.Protagonist);
		}
		if (against != null && against.go != null)
		{
			Entity ent = against.go.GetComponent<Entity>();
			if (ent != null && ent.health > 0)
			{
				StartConflict(who, against);
				Logger.log(who.go.GetComponent<Entity>().title + " begun a Conflict with " + ent.title);
			}
		}
	}

	/// <summary>
	/// Free, destroyed and inactive records are skipped. The rest act by mood, item hand-off, or
	/// per-type behaviour, and React calls this every tick.
	/// </summary>
	private void DoReaction(BeyBou bb)
	{
		if (bb == null)
		{
			return;
		}
		if (bb.id == 0)
		{
			return;
		}
		if (bb.go == null)
		{
			return;
		}
		if (!bb.go.activeSelf)
		{
			return;
		}
		Bou b = bb.go.GetComponent<Bou>();
		Mood m = mood.GetComponent<Mood>();
		if (m.mood > 0)
		{
			Entity e = b.GetComponent<Entity>();
			if (e == null)
			{
			    return;
			}
			e.stopAllActions();
			e.act(m.animation, 0, true);
			return;
		}
		// Only unheld, unlocked items are offered to the most recent free protagonist. An
		// instrument given here is added to Instruments; once held, it is not offered again.
		if (b.isItem)
		{
			Item i = bb.go.GetComponent<Item>();
			if (i.Holder == null && !i.Locked)
			{
				BeyBou bbHolder = LastOfType(BouType.Protagonist, true);
				Entity holder = null;

				if (bbHolder == null || bbHolder.go == null)
				{
				 	if (i.Holder != null)
					{
						i.drop(false, true);
						i.show(true);
					}
				}
				else
				{
                    holder = bbHolder.go.GetComponent<Entity>();
					if (holder != null)
					{
						if (m.mood == 0)
						{
							if (b.type == BouType.Object)
							{
								BelviRen.Object o = b.GetComponent<BelviRen.Object>();
								if (o != null)
								{
									if (o.idle)
									{
										foreach (BelviRen.Object.Power pow in o.powers)
										{
											i.use(holder);
											holder.act("use", 0, true);
											break;
										}
									}
									else
									{
										i.hold(holder);
									}
								}
							}
							else if (b.type == BouType.Instrument)
							{
								Instrument inst = i.GetComponent<Instrument>();
								if (inst != null)
								{
									holder.hold(inst);
									holder.act("play");
									Instruments.Add(inst);
								}
							}
						}
					}
				}
			}
		}
		else if (b.isEntity)
		{
			Entity e = b.GetComponent<Entity>();
			if (e == null)
			{
			    return;
			}
			// Fainted entities settle into ko unless already showing ko or faint, and do nothing
			// else.
			if (e.health < 1)
			{
				if (e.doing != "ko" && e.doing != "faint")
				{
	                e.act("ko");
				}
				return;
			}
			// While music plays, the musician keeps its play animation, empty-handed entities
			// dance facing it, and those holding an instrument play along.
			if (WhoIsPlaying != null)
			{
			    Bou player = WhoIsPlaying.GetComponent<Bou>();
				if (player != null)
				{
    				if (bb.go == WhoIsPlaying.gameObject)
    				{
    					if (e.doing != "play" && e.holding != null && e.doing != e.holding.animationName)
    					{
    						e.halt("play");
    					}
    				}
    				else
    				{
    					if (e.holding == null || e.holdIt)
    					{
    						if (e.doing != "dance")
    						{
    							e.halt();
    							e.lookAt(player);
    							e.act("dance");
    						}
    					}
    					else
    					{
    						if (e.doing != "play" && e.doing != e.holding.animationName)
    						{
    						    if (e.holding == null ? false : e.holding.GetComponent<Instrument>() != null)
    						    {
        							e.act("play");
    						    }
    						}
    					}
    				}
				}
			}
			else 
			{
				if (bb.target != null)
				{
					// Starting from SearchAndEngage, antagonists here only idle, wander, hide or
					// search, and only when not busy or walking.
					return; // BeyBou bb is still running a Conflict.
				}

				if (b.type == BouType.Protagonist && !e.isBusy() && !e.isWalking)
				{
					if (e.holding == null || e.holdIt)
					{
					    // Random.Range(1, 2) with ints always returns 1. The chained ShouldI calls
					    // each draw again, so the 60% walk is tried only after the 20% idle
					    // failed.
					    if (e.action == null) return;
						if (TotalAntas == 0) {
						    if (TotalGood == 1) {
    							if (ShouldI(20))
    							{
    								e.halt();
    								e.act("idle", Random.Range(1, 2));
    							}
    							else if (ShouldI(60))
    							{
    								e.halt();
    								// Walk targets cross sides: left of 0 goes toward subarea 3,
    								// otherwise toward subarea 0.
    								if (e.x < 0)
    								{
    									e.walkX(GetRandomXIn(3));
    								}
    								else
    								{
    									e.walkX(GetRandomXIn(0));
    								}
    							}
    							else if (ShouldI(20))
    							{
    								e.halt();
    								e.act("laugh", Random.Range(1, 2));
    							}
						    } else {
    							if (TotalAntas > TotalGood)
    						    // Honestly there will be no point in laughing and swirling amidst such discord.
    						    {
    								e.halt();
    	                            e.act("afraid", Random.Range(1, 2));
    							}
    							else
    							{
    								if (ShouldI(20))
    								{
    									e.halt();
    									e.act("idle", Random.Range(1, 2));
    								}
    								else if (ShouldI(40))
    								{
    									e.halt();
    									if (e.x < 0)
    									{
    										e.walkX(GetRandomXIn(3));
    									}
    									else
    									{
    										e.walkX(GetRandomXIn(0));
    									}
    								}
    								else if (ShouldI(40) && TotalAntas <= TotalGood)
    								{
    									e.halt();
    									e.act("laugh", Random.Range(1, 2));
    								}
    							}
						    }
						} else {
						    // Antagonists are around!
						    
							if (TotalProts > TotalAntas * 3 || TotalAnims > TotalAntas)
						    // There will be energy here to keep the Antagonists away.
						    {
							    // Warrior Mood
								e.halt();
	                            e.act("idle");
							}
							else
							{
								e.halt();
						        e.act("afraid");
							}
						}
						
					}

				}
				else if (e.type == BouType.Animal && !e.isBusy() && !e.isWalking)
				{
					if (TotalAntas == 0)
					{
                        if (TotalGood == 1)
					    {
							if (ShouldI(20))
							{
								e.halt();
								e.act("idle");
							}
							else if (ShouldI(60))
							{
								e.halt();
								if (e.x < 0)
								{
									e.walkX(GetRandomXIn(3));
								}
								else
								{
									e.walkX(GetRandomXIn(0));
								}
							}
						} else {
							if (ShouldI(20))
							{
								e.halt();
								e.act("idle");
							}
							else if (ShouldI(60))
							{
								e.halt();
								if (e.x < 0)
								{
									e.walkX(GetRandomXIn(3));
								}
								else
								{
									e.walkX(GetRandomXIn(0));
								}
							}
					    }
					}
					else
					{
						// Animals face the side with more antagonists and menace while the good
						// side is at least as large; otherwise they are afraid.
						if (TotalGood >= TotalAntas)
						{
							e.halt();
							e.Turn(FindCrowd(bb, BouType.Antagonist) < 0);
							e.act("menace");
						}
						else
						// The Antagonist getting agressive, and trying to kill the Animal
						{
							e.halt();
				    		e.act("afraid");
						}
					}
				}
				else if (e.type == BouType.Antagonist && !e.isBusy() && !e.isWalking)
				{
					// With no healthy good entities left, antagonists idle or wander; in the group
					// branch they walk without halting first.
					if (TotalGood == 0)
				    // With all protagonist & animals in hiding or debilitated, what mood will Antagonists get into?
					{
						if (TotalAntas == 1)
						{
							if (ShouldI(20))
							{
								e.halt();
								e.act("idle");
							}
							else if (ShouldI(60))
							{
								e.halt();
								if (e.x < 0)
								{
									e.walkX(GetRandomXIn(3));
								}
								else
								{
									e.walkX(GetRandomXIn(0));
								}
							}
						}
						else
						{
							if (ShouldI(20))
							{
								e.halt();
								e.act("idle");
							}
							else if (ShouldI(40))
							{
								if (e.x < 0)
								{
									e.walkX(GetRandomXIn(3));
								}
								else
								{
									e.walkX(GetRandomXIn(0));
								}
							}
						}
					}
					else if (TotalProts > TotalAntas * 3 || TotalAnims > TotalAntas)
				    // Antagonists should be afraid they are about to be kicked out of the game.
					{
					    e.act("hide");
					}
					else
					{
						SearchAndEngage(bb);
					}
				}
			}
		}
	}

	/// <summary>
	/// Removes one health point; true once health drops below 1, after starting the faint
	/// animation.
	/// </summary>
	private bool hurt(Entity who)
	{
		who.health--;
		bool wKO = who.health < 1;
		if (wKO)
		{
			who.act("faint");
		}
		return wKO;
	}

	/// <summary>
	/// Schedules the victim's reaction after delay, the attacker's attackDuration. Afterwards,
	/// protagonists turn afraid, animals menace and antagonists idle. It returns true so it can
	/// serve as the callBefore result.
	/// </summary>
	private bool feelAfter(float delay, Entity who)
	{
        if (who.health > 0)
        {
            if (who.type == BouType.Protagonist)
            {
                who.nextAction = "afraid";
                who.actAfter(delay, "flinch", 1, true, false);
            }
            else if (who.type == BouType.Animal)
            {
                who.nextAction = "menace";
                who.actAfter(delay, "flinch", 1, true, false);
            }
            else if (who.type == BouType.Antagonist)
            {
                who.nextAction = "idle";
                who.actAfter(delay, "sneeze", 1, true, false);
            }
		}
		return true;
	}

	/// <summary>
	/// With one instrument the index is 0. With more, indices are drawn until one differs from the
	/// current, so from -1 the first draw is accepted, and with 3 instruments and current 1 it
	/// repeats until 0 or 2.
	/// </summary>
	private void SwitchPlayer()
	{
		if (Instruments.Count == 0)
		{
			return;
		}
		if (Instruments.Count == 1)
		{
			WhatIsPlaying = 0;
		}
		else
		{
			int curId = WhatIsPlaying;
			int newId = curId;
			while (newId == curId)
			{
				newId = Random.Range(0, Instruments.Count);
				if (newId == Instruments.Count)
				{
					newId = curId + 1;
				}
			}
			WhatIsPlaying = newId;
		}
		
		// The musician is the instrument's holder, and the holding animation check expects that
		// holder to be holding something.
		WhoIsPlaying = Instruments[WhatIsPlaying].Holder;
		if (WhoIsPlaying != null && WhoIsPlaying.doing != "play" && WhoIsPlaying.doing != WhoIsPlaying.holding.animationName)
		{
			WhoIsPlaying.halt();
			WhoIsPlaying.act("play", 1, true);
		}
		
		foreach (Instrument inst in Instruments)
		{
			if (inst != Instruments[WhatIsPlaying])
			{
				inst.play(false);
			}
		}
		
		// Chains playback: when this instrument finishes, SwitchPlayer runs again and hands the
		// music to another instrument.
		Instruments[WhatIsPlaying].afterPlayback = SwitchPlayer;
		Instruments[WhatIsPlaying].play();
		
		// Without a holder everyone idles; otherwise everyone turns to the musician and dances,
		// except the musician.
		if (WhoIsPlaying == null)
		{
			EveryoneStop_Entity("idle");
		}
		else
		{
			EveryoneLook(WhoIsPlaying.gameObject);
			EveryoneStop_Entity("dance", WhoIsPlaying);
		}
	}

	private IEnumerator React()
	{
		while (stageIsActive)
		{
			// A musician is chosen as soon as instruments exist; while one plays, conflicts are
			// paused.
			if (Instruments.Count > 0 && WhoIsPlaying == null)
			{
				SwitchPlayer();
			}
			if (WhoIsPlaying == null)
			{
                // Iterates a copy because stage 3 removes the conflict from the list.
                Conflict[] sCopy = conflicts.ToArray();

				for (int i = 0; i < sCopy.Length; i++)
				{
					Conflict versus = sCopy[i];
					if (versus.starter != null && versus.starter.go != null &&
						versus.match != null && versus.match.go != null)
					{
						// Each conflict advances at most once per reactionDelay, and ended ones
						// (last -1) are skipped.
						if (versus.last != -1 && Time.time - versus.last >= reactionDelay)
						{
							versus.last = Time.time;
							Entity starter = versus.starter.go.GetComponent<Entity>();
							Entity match = versus.match.go.GetComponent<Entity>();
							// Stages 1 and 2 need both sides healthy; stage 3 runs regardless so a
							// knockout can be resolved.
							if ((starter.health >= 1 && match.health >= 1) || versus.stage == 3)
							{
								if (versus.stage == 1)
								{
							        if (match.type == BouType.Animal)
							        {
								        match.act("menace");
							        } else if (match.holding == null) {
								        match.act("afraid");
							        } else {
								        match.act("angry");
							        }
									// The starter counts as in position when the gap is within 0.1
									// of its attackDistance. With attackDistance 1.5, starter at
									// 2.0 and match at 3.4, the gap is 1.4 and the difference is
									// 0.1, so the fight moves to stage 2.
									if (Mathf.Abs(Mathf.Abs(starter.x - match.x) - starter.attackDistance) <= 0.1f)
									{
										starter.lookAt(match);
										starter.act("idle");
										versus.stage = 2;
									}
									else
									{
										if (starter.doing != "walk")
										{
											starter.halt();
											// The starter approaches from the left only when it is
											// already left of the match and right of 0; otherwise
											// it goes to the match's right side.
											if (starter.x < match.x && starter.x > 0)
											{
												starter.walkX(match.x - starter.attackDistance);
											}
											else
											{
												starter.walkX(match.x + starter.attackDistance);
											}
										}
									}
								}
	 							else if (versus.stage == 2)
								{
									// wait blocks a new attack until the previous one's callAfter
									// has run.
									if (!versus.wait)
									{
										starter.lookAt(match);
										match.lookAt(starter);
										// An empty-handed match cowers and the attack goes ahead.
										// A match holding an item skips this step, using it first
										// when holdIt is set, so no attack happens on that tick.
										if (match.holding == null) {
											match.act("afraid", 0, true);
											starter.act("idle", 0, true);
										}
										else if (!match.holdIt)
										{
											continue;
										}
										else
										{
	                                        match.act("use", 0, true);
	                                        continue;
										}
										
										if (match.type == BouType.Animal)
										{
											// Against an animal, either side may attack:
											// ShouldI(50) passes for 49 of 99 draws. callBefore
											// schedules the victim's flinch; callAfter applies the
											// damage, moves to stage 3 on a knockout and clears
											// wait.
											if (ShouldI(50))
											{
												match.callBefore = () => feelAfter(match.attackDuration, starter);
												match.callAfter = () => {
												    if (hurt(starter))
												    {
												        versus.stage = 3;
												    }
												    versus.wait = false;
												    return true;
												};
												versus.wait = true;
												match.act("attack", 1, false, false, false);
												match.nextAction = "idle";
												versus.direction = 2;
												Logger.log(match.title + " attacked " + starter.title);
											}
											else
											{
												starter.callBefore = () => feelAfter(starter.attackDuration, match);
												starter.callAfter = () => {
												    if (hurt(match))
												    {
												        versus.stage = 3;
												    }
												    versus.wait = false;
												    return true;
												};
												versus.wait = true;
												starter.act("attack", 1, false, false, false);
												starter.nextAction = "idle";
												versus.direction = 1;
												Logger.log(starter.title + " attacked " + match.title);
											}
										}
										else
										{
											starter.callBefore = () => feelAfter(starter.attackDuration, match);
											starter.callAfter = () => {
											    if (hurt(match))
											    {
											        versus.stage = 3;
											    }
											    versus.wait = false;
											    return true;
											};
											versus.wait = true;
											starter.act("attack", 1, false, false, false);
											starter.nextAction = "idle";
											versus.direction = 1;
											Logger.log(starter.title + " attacked " + match.title);
										}
									}
								}
								else if (versus.stage == 3)
								{
									// Counts are refreshed before the winner is logged; the winner
									// idles and the conflict is ended.
									UpdateCount();
									if (starter.health < 1)
									{
										Logger.log(match.title + " won the Conflict.");
										match.act("idle", 0, true);
									}
									else if (match.health < 1)
									{
										Logger.log(starter.title + " won the Conflict.");
										starter.act("idle", 0, true);
									}
									EndConflict(versus);
								}

							}
						}
					}
				}
			}

			// Every record reacts each tick, including those in a conflict, which return early
			// because their target is set.
			foreach (BeyBou bb in bbs)
			{
				DoReaction(bb);
			}

			yield return new WaitForSeconds(reactionDelay);
		}
		yield return null;
	}
}
