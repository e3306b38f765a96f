/*
 * Drives a stage of figures from a stream of detected ids. UpdateSlots is registered as the grid
 * manager's callback in SetInput. It compares each id list against the tracked BeyBou entries,
 * takes away figures missing for more than wait seconds, and places new ones built by the
 * converter. After the first update, the React coroutine runs every reactionDelay seconds: it
 * hands the music to one instrument holder at a time, steps each Conflict through approach, attack
 * and result, and lets every tracked figure react through DoReaction. A shared Mood component with
 * mood 1, 2 or 3 replaces most reactions with sleep, cold or float animations, and cached Total
 * counts steer the other choices.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

using BelviRen;

public class Bouppeteer: MonoBehaviour {
	
	/// <summary>
	/// Grace period in seconds: a tracked id absent from the slot list is kept until its lastSeen
	/// is more than this far in the past.
	/// </summary>
	public float wait = 1.0f;
	/// <summary>
	/// Period of the React loop, and the minimum time between two steps of the same Conflict.
	/// </summary>
	public float reactionDelay = 1.0f;

	/// <summary>
	/// Becomes true when UpdateSlots first starts React, so the coroutine is started only once.
	/// </summary>
	private bool stageIsActive;
	public Camera mainCamera;
	public GridManager gridManager;
	public InputNotifier serialListener;
	public ManualInserter manualInserter;

	public GameObject slot;

	private BouConverter converter;
	
	[SerializeField] public Stage stage;
	public GameObject help;

	/// <summary>
	/// Index 0 is shown for serial input and index 1 for manual input (see SetInput); the two
	/// differ only in the Tab description.
	/// </summary>
	private readonly string [] helpText = {
		"<color=#adf>--- Main ---</color>\r\n\r\n"
		+"<b><color=#faa>Escape</color></b> : Exit\r\n"
		+"<b><color=#adf>Enter</color></b> : Reset\r\n"
		+"<b><color=#adf>F1</color></b> : Toggle Help\r\n"
		+"<b><color=#adf>Tab</color></b> : Toggle Details / Manage Bous\r\n"
		+"<b><color=#adf>Space</color></b> : Toggle Recording",
		"<color=#aaddff>--- Main ---</color>\r\n\r\n"
		+"<b><color=#faa>Escape</color></b> : Exit\r\n"
		+"<b><color=#adf>Enter</color></b> : Reset\r\n"
		+"<b><color=#adf>F1</color></b> : Toggle Help\r\n"
		+"<b><color=#adf>Tab</color></b> : Toggle Details\r\n"
		+"<b><color=#adf>Space</color></b> : Toggle Recording"
	};

	/// <summary>
	/// Whether the details panel (child 0) and the slot grid are visible; ToggleDetails flips it
	/// and SetInput and UpdateSlots reuse it.
	/// </summary>
	private bool showDetails;

	private bool recording;
	public Recorder recorder;
	/// <summary>
	/// Holder of the instrument currently playing, or null when nobody plays; while it is set,
	/// conflicts are frozen and other figures dance.
	/// </summary>
	private Entity WhoIsPlaying = null;

	[System.Serializable]
	public class BeyBou {
		public int id;
		public float lastSeen;
		public GameObject go;
		public BeyBou target;
	}
	private List<BeyBou> bbs = new List<BeyBou>();

	/// <summary>
	/// Fight between two tracked figures: stage 1 approaches, stage 2 attacks and stage 3 declares
	/// the result. last is the time of the last step (-1 once ended), wait is set while an attack
	/// animation is pending, and direction records who struck (1 starter, 2 match).
	/// </summary>
	public class Conflict {
		public int stage;
		public BeyBou starter;
		public BeyBou match;
		public float last;
		public int direction;
		public bool wait;
	}
	private List<Conflict> conflicts = new List<Conflict>();

	private GridLayoutGroup slotGrid = null;
   
	/// <summary>
	/// With no argument, a fresh Mood on a new object becomes the active mood.
	/// </summary>
	public void ApplyMood(GameObject moo = null) {
		// A passed object must carry a Mood component, because its mood is read below without a
		// null check.
		if (moo == null) {
			moo = new GameObject("mood");
			moo.AddComponent<Mood>();
		}

		mood = moo;

		// Conflicts are ended first so that the new animations are not overridden by attacks in
		// the next React tick.
		EndAllConflicts();

		Mood moodo = moo.GetComponent<Mood>();

		// Moods 0 and 4 only stop everyone; any other mood also passes its animation name, which
		// halts each entity into it and makes them drop what they hold.
		if (moodo.mood == 0 || moodo.mood == 4) {
			EveryoneMood();
		} else {
			EveryoneMood(moodo.animation);
		}
	}

	/// <summary>
	/// An empty port name selects manual input (help text 1, ManualInserter); any other name is
	/// stored in Settings and selects the serial listener.
	/// </summary>
	public void SetInput(string portName = "") {
		// The grid is disabled while its input source is swapped and re-enabled with UpdateSlots
		// as the callback that receives the slot lists.
		gridManager.Disable();

		Text t = help.GetComponentInChildren<Text>();

		if (portName == "") {
			t.text = helpText[1];
			t.gameObject.SetActive(true);
			gridManager.SetInput(manualInserter);
			manualInserter.gameObject.SetActive(showDetails);
		} else {
			Settings.portName = portName;
			t.text = helpText[0];
			gridManager.SetInput(serialListener);
			manualInserter.gameObject.SetActive(false);
		}

		gridManager.Enable(UpdateSlots);
	}

	public void Awake() {
		converter = GetComponent<BouConverter>();

		// The Mood on this object is the default mood. It is set before SetInput because
		// UpdateSlots reads mood's Mood component whenever slot updates arrive.
		mood = gameObject;
		mood.AddComponent<Mood>();
		
		SetInput(Settings.portName);

		mainCamera.backgroundColor = Colors.main;

		slotGrid = GetComponentInChildren<GridLayoutGroup>(true);
	}

	private GameObject mood;

	private int TotalProts;
	private int TotalAnims;
	private int TotalAntas;
	private int TotalGood;
	
	/// <summary>
	/// Linear search for the entry owning go, skipping except; returns null when none matches.
	/// </summary>
	private BeyBou FindBeyBou(GameObject go, BeyBou except = null) {
		foreach (BeyBou b in bbs) {
			if (b != except && b != null && b.go != null && b.go == go) {
				return b;
			}
		}

		return null;
	}

	/// <summary>
	/// Links both entries through target and makes them face each other, then queues the Conflict
	/// at stage 1 for React to advance.
	/// </summary>
	private void StartConflict(BeyBou who, BeyBou against) {
		if (who == null || against == null) {
			return;
		}

		Conflict con = new Conflict();
		con.last = 0f;
		con.stage = 1;
		con.starter = who;
		con.match = against;
		who.target = against;
		against.target = who;

		Entity whoEnt = who.go.GetComponent<Entity>();
		Entity againstEnt = against.go.GetComponent<Entity>();
		whoEnt.lookAt(againstEnt);
		againstEnt.lookAt(whoEnt);

		conflicts.Add(con);
	}

	private void EndConflict(BeyBou participant) {
		// The list is copied because EndConflict removes from it while iterating; every conflict
		// involving the participant is ended.
		foreach (Conflict con in conflicts.ToArray()) {
			if (con.starter == participant || con.match == participant) {
				EndConflict(con);
			}
		}
	}

	private void EndConflict(Conflict which) {
		// Marking last as -1 makes React skip this conflict if it is still in a snapshot array
		// taken before the removal.
		which.last = -1f;
		which.starter.target = null;
		which.match.target = null;
		conflicts.Remove(which);
	}

	/// <summary>
	/// With BouType.None every conflict ends; otherwise only those where either side has the given
	/// type. Conflicts whose objects were destroyed are dropped silently either way.
	/// </summary>
	private void EndAllConflicts(BouType against = BouType.None, bool findNewTargets = false) {
		foreach (Conflict con in conflicts.ToArray()) {
			if (con.starter.go == null || con.match.go == null) {
				conflicts.Remove(con);
				continue;
			}

			Bou sr = con.starter.go.GetComponent<Bou>();
			Bou vr = con.match.go.GetComponent<Bou>();

			if (against == BouType.None || sr.type == against || vr.type == against) {
				con.starter.target = null;
				con.match.target = null;
				conflicts.Remove(con);
			}

			// Only reached for conflicts that were just ended here, so the freed starter
			// immediately looks for a new opponent through SearchAndEngage.
			if (findNewTargets && con.starter.target == null) {
				SearchAndEngage(con.starter);
			}
		}
	}

	public void ToggleDetails() {
		showDetails = !showDetails;

		// Manual input
		if (Settings.isManual) {
			// In manual mode the inserter's own visibility is flipped and the first two help Text
			// children are swapped, so the help object needs at least two Text children.
			bool act = !manualInserter.gameObject.activeSelf;
			manualInserter.gameObject.SetActive(act);
			Text[] ts = help.GetComponentsInChildren<Text>(true);
			ts[0].gameObject.SetActive(!act);
			ts[1].gameObject.SetActive(act);
		}

		Transform m = this.transform.GetChild(0);
		if (m != null) {
			m.gameObject.SetActive(showDetails);
		}

		slotGrid.gameObject.SetActive(showDetails);
	}
	
	public void ToggleArea() {
		stage.ShowDebugArea = !stage.ShowDebugArea;
	}

	public void ToggleRecorder() {
		recording = !recording;

		// Child 1 serves as the recording indicator; Begin and Stop on the recorder follow the
		// same toggle.
		transform.GetChild(1).gameObject.SetActive(recording);

		if (recording) {
			recorder.Begin();
		} else {
			recorder.Stop("MBB");
		}
	}

	public void ToggleHelp() {
		if (help != null) {
			help.SetActive(!help.activeSelf);
		}
	}
	
	/// <summary>
	/// Returns the first entry with id 0 or a destroyed object, reset to id 0 and the current time,
	/// or appends a new one. The caller must set id and go. An entry holding an id but no object
	/// also counts as free.
	/// </summary>
	public BeyBou GetFreeBeyBou() {
		BeyBou b = null;

		for (int i = 0; i < bbs.Count; i++) {
			b = bbs[i];

			if (b.id == 0 || b.go == null) {
				b.id = 0;
				b.go = null;
				b.lastSeen = Time.time;
				return b;
			}
		}

		// If we did not find an empty one, we create a new one

		b = new BeyBou();
		b.id = 0;
		b.lastSeen = Time.time;
		b.go = null;

		bbs.Add(b);

		return b;
	}
	
	/// <summary>
	/// Receives the current id list from the grid manager. Ids missing past the grace period are
	/// removed, ids still present refresh lastSeen, and the remaining ids are spawned as new
	/// figures. Counts are recomputed afterwards, and the React loop is started on the first call.
	/// </summary>
	public void UpdateSlots(int count = 0, int[] slots = null, string error = null) {
		Transform d = this.transform.GetChild(0);
		// A count of 0 also comes from Reset, which re-applies the details visibility here before
		// the clear below.
		if (count == 0) {
			d.gameObject.SetActive(showDetails);
		}

		// slots.Length == 0 can mean either the serial is down
		// or BeyBou vanished from all slots
		if (count < 1 || slots == null) {
			// Input corrupted or empty, remove everything we have
			foreach (BeyBou b in bbs) {
				// Entries that still hold an id are cleared. Their conflicts end and the stage
				// takes their objects away, so a later list can spawn them again as new figures.
				if (b != null && b.id != 0) {
					if (b.go != null) {
						EndConflict(b);
						stage.took(b.go);
						b.go = null;
					}

					b.id = 0;
					b.lastSeen = 0f;
				}
			}
			Instruments.Clear();
			WhoIsPlaying = null;

			slots = new int[0];
			return;
		}

		// The mismatch is only logged; the rest of the method works from slots itself and from
		// count only to size bbs.
		if (count != slots.Length) {
			Debug.LogWarningFormat("Unexpected@Bouppeteer.UpdateSlots: The count ({0}) doesn't match the number of slots given ({1})", count, slots.Length);
		}

		// Make sure we have enough place in bbs
		int bbsAlive = 0;
		for (int i = 0; i < bbs.Count; i++) {
			if (bbs[i] != null && bbs[i].go != null) {
				bbsAlive++;
			}
		}
		// Grows bbs when it has fewer entries than slots; e.g. 2 alive and 5 slots adds 3 empty
		// entries.
		if (bbs.Count < count) {
			for (int i = bbsAlive; i < count; i++) {
				BeyBou b = new BeyBou();
				b.id = 0;
				b.lastSeen = Time.time;
				b.go = null;

				bbs.Add(b);
			}
		}

		// Working copy: ids still tracked are removed from it below, so what remains afterwards
		// are new arrivals.
		List<int> slotsList = new List<int>(slots);
		string name = string.Empty;

		int bbsInit = bbs.Count;

		// Remove the tracked bous if it was not on the list of slots anymore
		for (int i = 0; i < bbs.Count; i++) {
			BeyBou b = bbs[i];

			if (b.id == 0 && b.go == null) {
				if (bbsAlive > slots.Length) {
					b = null;
				}
			} else if (slotsList.IndexOf(b.id) == -1) {
				// Example with wait 1: an entry last seen at 10.0 survives an update at 10.5 but
				// is removed at 11.2, because lastSeen is not refreshed while its id is absent.
				if (b.lastSeen + wait >= Time.time || b == null || b.go == null) {
					slotsList.Remove(b.id);
					continue;
				}

				Bou oldBou = b.go.GetComponent<Bou>();
				if (oldBou == null) {
					continue;
				}

				name = oldBou.title;

				// A removed item is dropped and hidden only if an entity holds it and it is not
				// locked. An instrument also stops and leaves the playing list, and when no
				// instrument remains the music ends and everyone stops.
				if (oldBou.isItem) {
					Item it = b.go.GetComponent<Item>();
					if (it != null && it.Holder != null && !it.Locked) {
						Entity e = it.Holder.GetComponent<Entity>();
						if (e != null) {
							e.drop(true);
							it.show(false);
						}

						Instrument inst = it.GetComponent<Instrument>();
						if (inst != null) {
							if (inst.isPlaying) { inst.play(false); }
							Instruments.Remove(inst);
							
							if (Instruments.Count == 0) {
								WhoIsPlaying = null;
								EveryoneStop();
							}
						}
					}
				} else if (oldBou.isEntity) {
					EndConflict(b);

					// A removed protagonist takes its instrument out of the rotation; if it was
					// the player, another index is chosen at random, or -1 when the list is now
					// empty.
					if (oldBou.type == BouType.Protagonist) {
						Entity ent = oldBou.GetComponent<Entity>();
						if (ent != null) {
							Item it = ent.holding;
							if (it != null) {
								Instrument inst = it.GetComponent<Instrument>();
								if (inst != null) {
									Instruments.Remove(inst);
									
									if (ent == WhoIsPlaying) {
										if (Instruments.Count == 0) {
											WhatIsPlaying = -1;
										} else {
											WhatIsPlaying = Random.Range(0, Instruments.Count);
										}
									}
								}
								ent.drop(true);
							}
						}
					}
				}

				Logger.log(name + " removed.", true);

				// Blind the entity
				stage.took(b.go);

				// Free a slot in our list
				b.id = 0;
				b.go = null;
				b.lastSeen = 0f;
			} else {
				// Keep our entity, but remove the found slot from the list
				// so that we can hook new entities afterwards
				slotsList.Remove(b.id);

				// Update last seen timestamp
				b.lastSeen = Time.time;
			}
		}

		if (bbsInit < bbs.Count) {
			for (int i = bbsInit; i < bbs.Count; i++) {
				bbs.Remove(null);
			}
		}

		// If we have ids remaining in the list, they are new entities
		for (int i = 0; i < slotsList.Count; i++) {
			// Id 0 means an empty slot, and 0 is also the free-entry marker, so it is never
			// spawned.
			if (slotsList[i] == 0) {
				continue;
			}

			// Take, in bbs, a first place not needed any more
			BeyBou b = GetFreeBeyBou();
			b.lastSeen = Time.time;

			name = "Unknown (" + b.id.ToString() + ")";

			// Add or replace the entity
			int id = slotsList[i];
			// A null result still records the id, with no object, so the next update finds the id
			// and keeps the entry instead of retrying here.
			Bou copy = converter.getBeyBou(id);

			if (copy == null) {
				b.id = id;
				b.go = null;
			} else if (copy != b.go) {

				// Remove old entity's entry
				if (b.go != null) {
					Entity oldEnt = b.go.GetComponent<Entity>();
					if (oldEnt != null) {
						oldEnt.halt();
						oldEnt.stopAllActions();
						oldEnt.Remove(false);
					}
				}

				// Replace the entry
				b.id = id;
				b.go = copy.gameObject;
				b.lastSeen = Time.time;

				Bou actual = copy.GetComponent<Bou>();
				name = actual.title;

				int subarea = 0;

				if (actual.isItem) {
					Item item = b.go.GetComponent<Item>();

					// The most recently seen healthy protagonist with empty hands receives the new
					// item. Without one, the item only gets its puff effect.
					BeyBou firstProt = LastOfType(BouType.Protagonist, true);
					Entity firstProtEnt = null;
					if (firstProt == null) {
						item.setPuff(true);
					}

					Mood m = mood.GetComponent<Mood>();

					if (firstProt != null && firstProt.go != null) {
						// Only in moods 0 and 4 does the protagonist act on the item: it plays an
						// instrument, uses a "Jutti", or holds any other object.
						if (m.mood == 0 || m.mood == 4) {
							firstProtEnt = firstProt.go.GetComponent<Entity>();

							if (firstProtEnt != null) {
								if (actual.type == BouType.Instrument) {
									firstProtEnt.halt();
									firstProtEnt.act("play", 0, false);
								} else if (actual.type == BouType.Object) {
									if (actual.title == "Jutti") {
										item.use(firstProtEnt);
										firstProtEnt.act("use", 0, true);
									} else {
										firstProtEnt.act("hold");
									}
								}
							}
						}
					}

				} else if (actual.isEntity) {
					// order and subarea are set by type: protagonist 3/1, animal 1/1, antagonist
					// 2/2. subarea picks which greeting block runs further down.
					if (actual.type == BouType.Protagonist) {
						actual.order = 3;
						subarea = 1;
					} else if (actual.type == BouType.Animal) {
						actual.order = 1;
						subarea = 1;

						// Remove anything that's protagonist from targets
						foreach (BeyBou o in bbs) {
							if (o != null && o.go != null && o.target != null) {
								Bou ob = o.go.GetComponent<Bou>();

								if (o != null && ob.type == BouType.Protagonist) {
									o.target.target = null;
									o.target = null;
								}
							}
						}
					} else if (actual.type == BouType.Antagonist) {
						actual.order = 2;
						subarea = 2;
					}

					Mood m = mood.GetComponent<Mood>();

					if (m.mood != 0 && m.mood != 4) {
						Entity entity = actual.GetComponent<Entity>();
						
						if (entity != null) {
							if (m.mood == 1) {
								entity.stopAllActions();
								entity.act("sleep", 0, true);
							} else if (m.mood == 2) {
								entity.stopAllActions();
								entity.act("cold", 0, true);
							} else if (m.mood == 3) {
								entity.stopAllActions();
								entity.act("float", 0, true);
							}
						}
					} else {
						// Only in moods 0 and 4 does the newcomer get an immediate DoReaction
						// instead of waiting for the next React tick.
						DoReaction(b);
					}
				}

				Logger.log(name + " added.", true);

				// Bless our entity
				stage.placed(b.go);

				// The mood check is repeated after placing. Mood 4 is greater than 0 but matches
				// no branch, so in mood 4 the entity is left as is and the greeting reactions
				// below are skipped.
				if (actual.isEntity) {
					Entity ent = actual.GetComponent<Entity>();
					
					Mood m = mood.GetComponent<Mood>();
					if (m.mood > 0) {
						if (m.mood == 1) {
							ent.stopAllActions();
							ent.act("sleep", 0, true);
						} else if (m.mood == 2) {
							ent.stopAllActions();
							ent.act("cold", 0, true);
						} else if (m.mood == 3) {
							ent.stopAllActions();
							ent.act("float", 0, true);
						}
					} else {
						if (actual.type == BouType.Animal) {
							// In mood 0, a new animal ends the conflicts that involve
							// protagonists, and each freed starter searches again through
							// SearchAndEngage.
							EndAllConflicts(BouType.Protagonist, true);
						}

						if (WhoIsPlaying != null) {
							if (WhoIsPlaying.gameObject != b.go) {
								Bou wip = WhoIsPlaying.GetComponent<Bou>();
								// Turn's argument is true when what it should face lies to its
								// left, the same convention as EveryoneLook.
								ent.Turn(wip.x < actual.x);
								ent.act("dance", 0, true);
							}
						} else if (subarea == 1) { // If this is a Protagonist or an Animal
							foreach (BeyBou o in bbs) {
								if (o == null || o == b || o.go == null) { continue; }

								Bou ob = o.go.GetComponent<Bou>();

								if (ob == null || !ob.isEntity || o.target != null) { continue; }

								if (ob.type == BouType.Protagonist || ob.type == BouType.Animal) {
									Entity ee = ob.GetComponent<Entity>();
									if (ee.health >= 1) {
										ee.halt();
										ee.lookAt(actual);
										ee.act("laugh", Mathf.FloorToInt(Random.Range(1, 3)));
									}
								} else if (ob.type == BouType.Antagonist) {
									Entity ee = ob.GetComponent<Entity>();
									if (ee.health >= 1) {
										ee.halt();
										ee.lookAt(actual);
										ee.act("idle");
									}
								}
							}
						} else if (subarea == 2) { // Antagonist
							foreach (BeyBou o in bbs) {
								if (o == null || o == b || o.go == null) { continue; }
								
								Bou ob = o.go.GetComponent<Bou>();
								
								if (ob == null || !ob.isEntity || o.target != null) { continue; }
								
								if (ob.type == BouType.Protagonist) {
									Entity ee = ob.GetComponent<Entity>();
									if (ee.health >= 1) {
										ee.halt();
										ee.lookAt(actual);
										ee.act("startled", 1);
										// TotalGood and TotalAntas come from the last UpdateCount,
										// which runs after this loop. Unless a reaction above
										// refreshed them, they do not yet include this batch's
										// arrivals.
										if (TotalGood <= TotalAntas) {
											ee.lookAt(actual);
											ee.nextAction = "afraid";
										} else {
											ee.lookAt(actual);
											ee.nextAction = "angry";
										}
									}
								} else if (ob.type == BouType.Animal) {
									Entity ee = ob.GetComponent<Entity>();
									if (ee.health >= 1) {
										ee.halt();
										ee.lookAt(actual);
										ee.act("startled", 1);
										if (TotalGood <= TotalAntas) {
											ee.lookAt(actual);
											ee.nextAction = "afraid";
										} else {
											ee.lookAt(actual);
											ee.nextAction = "menace";
										}
									}
								} else if (ob.type == BouType.Antagonist) {
									Entity ee = ob.GetComponent<Entity>();
									if (ee.health >= 1) {
										ee.halt();
										ee.lookAt(actual);
										ee.act("idle");
									}
								}
							}
						}
					}
				}
			}
		}

		UpdateCount();

		// Start the reaction loop if needed
		if (!stageIsActive) {
			// Stopping by name before starting guarantees a single React instance.
			StopCoroutine("React");
			stageIsActive = true;
			StartCoroutine("React");
		}
	}

	/// <summary>
	/// Ends all conflicts and music, frees every entry and zeroes the counts, then clears the
	/// stage. In manual mode it also drops all entries and calls UpdateSlots with no input, which
	/// shows the details panel per showDetails.
	/// </summary>
	public void Reset() {
		EndAllConflicts();
		conflicts.Clear();
		Instruments.Clear();
		WhoIsPlaying = null;

		foreach (BeyBou b in bbs) {
			if (b != null && b.id != 0) {
				if (b.go != null) {
					stage.took(b.go);
				}

				b.id = 0;
				b.go = null;
				b.lastSeen = 0f;
			}
		}

		TotalProts = 0;
		TotalAnims = 0;
		TotalAntas = 0;
		TotalGood = 0;

		stage.Clear();

		if (Settings.isManual) {
			manualInserter.Clear();

			bbs.Clear();

			UpdateSlots();
		}
	}

	public void RemoveLast() {
		// The grid manager returns the removed id, with 0 or less meaning nothing was removed. The
		// last entry with that id is taken off the stage and deleted from bbs.
		int id = gridManager.RemoveLast();
		if (id > 0) {
			BeyBou b = bbs.FindLast(value => value.id == id);

			if (b != null) {
				stage.took(b.go);
				bbs.Remove(b);
			}
		}
	}

	/// <summary>
	/// Returns the healthy entity of the given type with the latest lastSeen; ties keep the earlier
	/// entry. With onlyFree, entities holding something are skipped. The type comes from Entity
	/// here, not Bou.
	/// </summary>
	public BeyBou LastOfType(BouType type, bool onlyFree = false) {
		BeyBou last = null;

		foreach (BeyBou bb in bbs) {
			if (bb.id == 0 || bb.go == null) { continue; }

			Entity e = bb.go.GetComponent<Entity>();
			if (e == null || e.type != type) { continue; }
			if (last == null || last.lastSeen < bb.lastSeen) {
				if (e.health < 1) { continue; }

				if (onlyFree) {
					Entity en = bb.go.GetComponent<Entity>();
					if (en != null && en.holding == null) {
						last = bb;
					}
				} else {
					last = bb;
				}
			}

		}

		return last;
	}

	/// <summary>
	/// Uniform pick among tracked figures with the Bou type, fainted ones included; null when there
	/// are none.
	/// </summary>
	public BeyBou RandomOfType(BouType type) {
		List<BeyBou> bFilter = new List<BeyBou>();

		foreach (BeyBou bb in bbs) {
			if (bb.id == 0 || bb.go == null) { continue; }
			Bou b = bb.go.GetComponent<Bou>();
			if (b == null) { continue; }
			if (b.type == type) {
				bFilter.Add(bb);
			}
		}

		if (bFilter.Count == 0) {
			return null;
		}

		int pick = Random.Range(0, bFilter.Count);
		return bFilter[pick];
	}

	/// <summary>
	/// Items have no Entity, so they are always counted; entities with health 0 or less count only
	/// with includeFainted.
	/// </summary>
	public int CountBous(BouType type, bool includeFainted = false) {
		int i = 0;

		foreach (BeyBou bb in bbs) {
			if (bb.id == 0 || bb.go == null) { continue; }
			Bou b = bb.go.GetComponent<Bou>();
			if (b.type == type) {

				// When a bou is item, it doesn't have health
				Entity e = b.GetComponent<Entity>();
				if (e == null || includeFainted || e.health > 0) {
					++i;
				}
			}
		}

		return i;
	}

	public void UpdateCount() {
		TotalProts = CountBous(BouType.Protagonist);
		TotalAnims = CountBous(BouType.Animal);
		TotalAntas = CountBous(BouType.Antagonist);
		TotalGood = TotalProts + TotalAnims;
	}
	
	/// <summary>
	/// Positive when more matching figures stand to the right of who. Example: 3 to the right and 1
	/// to the left gives 2. Figures at the same x count as right.
	/// </summary>
	public int FindCrowd(BeyBou who, BouType filter = BouType.None) {
		if (who == null || who.go == null) { return 0; }
		
		Bou wh = who.go.GetComponent<Bou>();
		if (wh == null) { return 0; }

		int l = 0;
		int r = 0;

		foreach (BeyBou bb in bbs) {
			if (bb == null || bb == who || bb.go == null) { continue; }
			Bou b = bb.go.GetComponent<Bou>();
			if (b == null) { continue; }
			if (filter == BouType.None || filter == b.type) {
				if (b.x < wh.x) {
					++l;
				} else {
					++r;
				}
			}
		}

		return r - l;
	}

	public void EveryoneLook(GameObject what) {
		Mood m = mood.GetComponent<Mood>();
		
		// Only in mood 0: every healthy entity except the target turns toward it.
		if (what == null || m.mood != 0) { return; }

		Bou b = what.GetComponent<Bou>();

		if (b == null) { return; }

		foreach (BeyBou bb in bbs) {
			if (bb == null || bb.go == null || bb.go == what) { continue; }

			Entity e = bb.go.GetComponent<Entity>();

			if (e == null || e.health < 1) { continue; }

			e.Turn(b.x < e.x);
		}
	}

	/// <summary>
	/// Stops and halts each entity into then. With a non-empty then, the items collected so far are
	/// dropped as well.
	/// </summary>
	public void EveryoneMood(string then = "") {
		List<Item> its = new List<Item>();

		foreach (BeyBou bb in bbs) {
			if (bb == null || bb.go == null) { continue; }
			Entity e = bb.go.GetComponent<Entity>();
			if (e != null) {
				e.stopAllActions();
				e.halt(then);

				Item i = e.holding;
				if (i != null) {
					its.Add(i);
				}
			}

			if (then.Length > 0) {
				foreach (Item i in its) {
					if (i.Holder != null) {
						i.drop(true, false);
					}
				}
			}
		}
	}

	// Resets and changes the motions of everyone
	// (nobody's playing when this is called)
	public void EveryoneStop(string then = "", BeyBou except = null, bool includeMusicians = false) {
		// Has effect only in mood 0, and the except entry is skipped.
		Mood m = mood.GetComponent<Mood>();
		if (m.mood != 0) { return; }

		foreach (BeyBou bb in bbs) {
			if (bb == null || bb.go == null) { continue; }

			if (bb == except) { continue; }

			Entity e = bb.go.GetComponent<Entity>();

			// Fainted entities still holding something are not halted; if someone else is playing
			// and the held item is an instrument, they play along.
			if (e != null && e.health < 1 && e.holding != null) {
				if (WhoIsPlaying != null && bb.go != WhoIsPlaying.gameObject) {
					if ((e.holding == null ? null : e.holding.GetComponent<Instrument>()) != null) {
						e.act("play", 0, false);
					}
				}

				continue;
			}

			if (e != null) {
				e.stopAllActions();
				e.halt();
				// If we listen to music, and go back to idle, no need
				// for an additional break. But if we want to start a conflict etc
				if (then.Length > 0) {
					e.act(then, 0, false);
				}
			}
		}
	}

	// Calls EveryoneStop without the entity on
	public void EveryoneStop_Entity(string then = "", Entity except = null, bool includeMusicians = false) {
		// except must not be null, because its gameObject is read. If no entry owns it, the log
		// notes that and everyone is stopped.
		foreach (BeyBou bb in bbs) {
			if (bb.go == except.gameObject) {
				EveryoneStop(then, bb, includeMusicians);
				return;
			}
		}
		Debug.Log("Couldn't find " + except.gameObject.name);
		EveryoneStop(then, null, includeMusicians);
	}

	bool IsIn(Entity who, int where) {
		if (who == null) {
			return false;
		}

		// True when x lies between the subarea's x and width fields, bounds included.
		return who.x >= stage.subarea[where].x && who.x <= stage.subarea[where].width;
	}
	
	bool IsBetween(Entity who, int start, int end) {
		if (who == null) {
			return false;
		}
		
		return who.x >= stage.subarea[start].x && who.x <= stage.subarea[end].width;
	}

	float GetRandomXIn(int where) {
		// Float Random.Range, so any x between the subarea's x and width fields; wandering uses
		// subareas 3 and 0.
		return Random.Range(stage.subarea[where].x, stage.subarea[where].width);
	}

	bool ShouldI(float threshold) {
		// Integer Random.Range(1, 100) yields 1 to 99, so ShouldI(20) is true for 19 of the 99
		// values.
		return Random.Range(1, 100) < threshold;
	}

	/// <summary>
	/// Counts are refreshed first. Animals are preferred as opponents, and protagonists are used
	/// only when no animal is on stage. The conflict starts only if the pick is alive.
	/// </summary>
	void SearchAndEngage(BeyBou who) {
		UpdateCount();

		BeyBou against = null;

		if (TotalAnims > 0) {
			against = RandomOfType(BouType.Animal);
		} else {
			against = RandomOfType(BouType.Protagonist);
		}

		if (against != null && against.go != null) {
			Entity ent = against.go.GetComponent<Entity>();
			if (ent != null && ent.health > 0) {
				StartConflict(who, against);
				Logger.log(who.go.GetComponent<Entity>().title + " begun a Conflict with " + ent.title, true);
			}
		}
	}

	private void DoReaction(BeyBou bb) {
		// Empty entries, free entries and inactive objects get no reaction.
		if (bb == null || bb.id == 0 || bb.go == null || !bb.go.activeSelf) {
			return;
		}

		Bou be = bb.go.GetComponent<Bou>();

		Mood m = mood.GetComponent<Mood>();

		// Moods 1 to 3 replace every reaction with their animation; floating is skipped while
		// holding. Mood 4 matches no branch and returns with no reaction.
		if (m.mood != 0) { // Sleep, Cold, Float
			Entity e = be.GetComponent<Entity>();
			if (e == null) { return; }
			if (m.mood == 1) {
				e.stopAllActions();
				e.act("sleep", 0, true);
			} else if (m.mood == 2) {
				e.stopAllActions();
				e.act("cold", 0, true);
			} else if (m.mood == 3) {
				e.stopAllActions();
				if (e.holding == null) {
					e.act("float", 0, true);
				}
			}

			return;
		}

		// An unheld, unlocked item is handed to the most recently seen free protagonist.
		// Instruments are also held, played and added to the rotation that React and SwitchPlayer
		// use.
		if (be.isItem) { // Item
			Item i = bb.go.GetComponent<Item>();
			if (i.Holder != null || i.Locked) { return; }

			BeyBou firstProt = LastOfType(BouType.Protagonist, true);
			Entity firstProtEnt = null;
			if (firstProt == null || firstProt.go == null) {
				if (i.Holder !=  null) {
					i.drop(false, true);
					i.show(true);
				}
				return;
			}

			firstProtEnt = firstProt.go.GetComponent<Entity>();

			if (firstProtEnt != null && (m.mood == 0 || m.mood == 0)) {
				if (i.title == "Jutti") {
					i.use(firstProtEnt);
					firstProtEnt.act("use", 0, true);
				} else {
					firstProtEnt.hold(i);
				}

				// Instruments are a type of item
				if (be.type == BouType.Instrument) {
					Instrument inst = i.GetComponent<Instrument>();
					if (inst != null) {
						firstProtEnt.hold(inst);
						firstProtEnt.act("play", 0, false);
						Instruments.Add(inst);
					}
				}
			}

			return;
		} else if (be.isEntity) { // Entity
			Entity e = be.GetComponent<Entity>();
			if (e == null) { return; }


			// A fainted entity is sent to "ko" once and then only waits, unless it is already "ko"
			// or "faint".
			if (e.health < 1) { // Death of an entity
				if (e.doing != "ko" && e.doing != "faint") {
					e.act("ko");
				}
				return;
			}

			// While music plays, the player keeps playing, others holding an instrument play
			// along, and empty-handed ones dance facing the player; no other reaction runs.
			if (WhoIsPlaying != null) {
				Bou wh = WhoIsPlaying.GetComponent<Bou>();
				if (wh != null) {
					if (bb.go == WhoIsPlaying.gameObject) {

						if (e.doing != "play") {
							e.halt("play");
						}
					} else {

						if (e.holding == null) {
							if (e.doing != "dance") {
								e.halt();
								e.lookAt(wh);
								e.act("dance", 0, false);
							}
						} else {
							if (e.doing != "play" && e.holding.GetComponent<Instrument>() != null) {
								e.act("play");
							}
						}
					}
				}
				return;
			}

			if (bb.target != null) { return; } // Not when in Conflict

			// Duration is left at 0 to be sure to allow noticeable differences in reaction speed according to the context
			if (be.type == BouType.Protagonist && !e.isBusy() && !e.isWalking && e.holding == null) { // Protagonist
				// Each ShouldI below is a fresh draw, so later options are tried only when earlier
				// draws fail, and a tick can pass with no new action.
				if (TotalAntas == 0) { // si pas d'antagonistes, se distraire avec les animaux s'il y en a sinon les humains
					if (TotalGood == 1) {
						// Main protagonist
						if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle", Random.Range(1, 2));
						} else if (ShouldI(60f)) { // Walk towards right or left
							e.halt();
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						} else if (ShouldI(20f)) { // Laugh
							e.halt();
							e.act("laugh", Random.Range(1, 2));
						}
					} else {
						if (TotalAntas > TotalGood) {
							e.halt();
							e.act("afraid", Random.Range(1, 2));
						} else if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle", Random.Range(1, 2));
						} else if (ShouldI(40f)) { // Walk towards right or left
							e.halt();
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						} else if (ShouldI(40f) && TotalAntas <= TotalGood) { // Laugh
							e.halt();
							e.act("laugh", Random.Range(1, 2));
						}
					}
				} else {
					// Protagonists keep calm only with more than three per antagonist or more
					// animals than antagonists. Example: 4 protagonists and 1 antagonist idle, 3
					// and 1 with no animal are afraid.
					if (TotalProts > TotalAntas * 3 || TotalAnims > TotalAntas) {
						e.halt();
						e.act("idle");
					} else {
						e.halt();
						e.act("afraid");
					}
				}
			} else if (e.type == BouType.Animal && !e.isBusy() && !e.isWalking) { // Animal
				if (TotalAntas == 0) {
					if (TotalGood == 1) {
						if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle");
						} else if (ShouldI(60f)) { // Walk towards right or left
							e.halt();
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						}
					} else {
						if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle");
						} else if (ShouldI(60f)) { // Walk towards right or left
							e.halt();
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						}
					}
				} else {
					if (TotalGood >= TotalAntas) {
						e.halt();
						// Faces the side with more antagonists according to FindCrowd.
						e.Turn(FindCrowd(bb, BouType.Antagonist) < 0);
						e.act("menace");
					} else {
						e.halt();
						e.act("afraid");
					}
				}
			} else if (e.type == BouType.Antagonist && !e.isBusy() && !e.isWalking) { // Antagonist
				if (TotalGood == 0) {
					if (TotalAntas == 1) {
						if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle");
						} else if (ShouldI(60f)) { // Walk towards right or left
							e.halt();
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						}
					} else {
						if (ShouldI(20f)) { // Stay
							e.halt();
							e.act("idle");
						} else if (ShouldI(40f)) { // Walk towards right or left
							if (e.x < 0) {
								e.walkX(GetRandomXIn(3));
							} else {
								e.walkX(GetRandomXIn(0));
							}
						}
					}
				} else {
					// The same numbers test as for protagonists: an outnumbered antagonist hides;
					// otherwise it picks a fight through SearchAndEngage.
					if (TotalProts > TotalAntas * 3 || TotalAnims > TotalAntas) {
						e.act("hide");
					} else {
						SearchAndEngage(bb);
					}
				}
			}
		}
	}

	// Basic attack/defense system: decrease health of target
	bool hurt(Entity who) {
		// Health is decremented before the test, so an entity at health 1 drops to 0, faints and
		// returns true.
		bool dead = --who.health < 1;

		if (dead) {
			who.act("faint");
		}

		return dead;
	}
	
	/// <summary>
	/// Schedules the victim's reaction after the attacker's attack duration: a flinch followed by
	/// afraid, menace or idle depending on type. It always returns true, for use as a callBefore
	/// delegate.
	/// </summary>
	bool feelAfter(float delay, Entity who) {
		if (who.health > 0) {
			if (who.type == BouType.Protagonist) {
				who.nextAction = "afraid";
				who.actAfter(delay, "flinch", 1, true, false);
			} else if (who.type == BouType.Animal) {
				who.nextAction = "menace";
				who.actAfter(delay, "flinch", 1, true, false);
			} else if (who.type == BouType.Antagonist) {
				who.nextAction = "idle";
				who.actAfter(delay, "sneeze", 1, true, false);
			}
		}
		
		return true;
	}

	// Nobody's playing, start the music
	private int WhatIsPlaying = -1;
	private List<Instrument> Instruments = new List<Instrument>();
	/// <summary>
	/// Picks an index different from the last when there are several instruments, makes its holder
	/// play and stops all other instruments. It sets itself as that instrument's afterPlayback, so
	/// each finished playback chains to the next player. Everyone then turns toward the player and
	/// dances.
	/// </summary>
	private void SwitchPlayer() {
		if (Instruments.Count == 0) { return; }

		// Choose someone who plays
		if (Instruments.Count == 1) {
			WhatIsPlaying = 0;
		} else {
			int lastPlaying = WhatIsPlaying;
			int newIt = lastPlaying;
			while (newIt == lastPlaying) {
				newIt = Random.Range(0, Instruments.Count);
				if (newIt == Instruments.Count) {
					newIt = lastPlaying + 1;
				}
			}

			WhatIsPlaying = newIt;
		}

		WhoIsPlaying = Instruments[WhatIsPlaying].Holder;
		if (WhoIsPlaying != null && WhoIsPlaying.doing != "play") {
			WhoIsPlaying.halt();
			WhoIsPlaying.act("play", 1, true);
		}

		foreach(Instrument i in Instruments) {
			if (i != Instruments[WhatIsPlaying]) {
				i.play(false);
			}
		}

		Instruments[WhatIsPlaying].afterPlayback = SwitchPlayer;

		Instruments[WhatIsPlaying].play(true);

		if (WhoIsPlaying != null) {
			EveryoneLook(WhoIsPlaying.gameObject);
			EveryoneStop_Entity("dance", WhoIsPlaying, false);
		}
	}

	/// <summary>
	/// Runs every reactionDelay seconds while stageIsActive: music first, then conflict steps (only
	/// while nobody plays), then DoReaction for every entry.
	/// </summary>
	IEnumerator React() {
		while (stageIsActive) {
			if (Instruments.Count > 0 && WhoIsPlaying == null) {
				SwitchPlayer();
			}

			if (WhoIsPlaying == null) {
				// A snapshot is iterated because EndConflict and the stage-3 branch remove from
				// the live list.
				Conflict[] conflictsArray = conflicts.ToArray();

				for (int j = 0; j < conflictsArray.Length; j++) {
					Conflict versus = conflictsArray[j];

					if (versus.starter == null || versus.starter.go == null) {
						continue;
					}

					if (versus.match == null || versus.match.go == null) {
						continue;
					}

					if (versus.last == -1) {
						continue;
					}

					// Each conflict advances at most one stage step per reactionDelay, measured
					// from its own last time.
					if (Time.time - versus.last < reactionDelay) {
						continue;
					}

					versus.last = Time.time;
				
					Entity stBou = versus.starter.go.GetComponent<Entity>();
					Entity veBou = versus.match.go.GetComponent<Entity>();

					// While either side is fainted only stage 3 proceeds; stage 3 then names a
					// winner and ends the conflict.
					if ((stBou.health < 1 || veBou.health < 1) && versus.stage != 3) {
						continue;
					}

					if (versus.stage == 1) { // Calling for the attack
						if (veBou.type == BouType.Animal) {
							veBou.act("menace");
						} else if (veBou.holding == null) {
							veBou.act("afraid");
						} else {
							veBou.act("angry");
						}

						// In place means the gap differs from attackDistance by at most 0.1.
						// Example: attackDistance 2, starter at 3 and match at 5.05 give a 0.05
						// difference, so stage 2 begins.
						if (Mathf.Abs(Mathf.Abs(stBou.x - veBou.x) - stBou.attackDistance) <= 0.1f) { // If Starter is in place
							stBou.lookAt(veBou);
							stBou.act("idle");
							versus.stage = 2;
						} else if (stBou.doing != "walk") {
							stBou.halt();
							// The starter walks to the match's left side when it is already to the
							// left and at positive x, otherwise to its right side.
							if (stBou.x < veBou.x && stBou.x > 0) {
								stBou.walkX(veBou.x - stBou.attackDistance);
							} else {
								stBou.walkX(veBou.x + stBou.attackDistance);
							}
						}
					} else if (versus.stage == 2) { // Attack and reactions
						// wait stays true until the attack's callAfter runs, so no second attack
						// starts before the first resolves.
						if (!versus.wait) {

							stBou.lookAt(veBou);
							veBou.lookAt(stBou);

							if (veBou.holding == null) {
								veBou.act("afraid", 0, true);
								stBou.act("idle", 0, true);
							} else {
								Item i = veBou.holding;
								// A defender holding a non-object item skips the rest of this
								// conflict's step. A "Jutti" or "Shanzi" holder answers by using
								// it, and the starter turns angry or flinches instead of
								// attacking.
								if (i.type != BouType.Object) { continue; }

								if (i.title == "Jutti") {
									if (veBou.doing != "use") {
										veBou.act("use", 0, true);
									}

									if (stBou.doing != "angry") {
										stBou.act("angry", 0, true);
									}
								} else if (i.title == "Shanzi") {
									if (veBou.doing != "use") {
										veBou.act("use", 0, true);
									}

									if (stBou.doing != "flinch") {
										stBou.act("flinch", 0, true);
									}
								}
								continue;
							}

							if (veBou.type == BouType.Animal) {
								// An animal defender strikes back half the time; the other half,
								// and for any other defender, the starter attacks. In either case
								// hurt in callAfter moves the conflict to stage 3 once the victim
								// faints.
								if (ShouldI(50f)) { // Vous avez une chance de vous en sortir
									veBou.callBefore = delegate { return feelAfter(veBou.attackDuration, stBou); };
									veBou.callAfter = delegate { if (hurt(stBou)) { versus.stage = 3; } versus.wait = false; return true; };
									versus.wait = true;
									veBou.act("attack", 1, false);
									veBou.nextAction = "idle";
									versus.direction = 2;
									Logger.log(veBou.title + " attacked " + stBou.title, true);
								} else {
									stBou.callBefore = delegate { return feelAfter(stBou.attackDuration, veBou); };
									stBou.callAfter = delegate { if (hurt(veBou)) { versus.stage = 3; } versus.wait = false; return true; };
									versus.wait = true;
									stBou.act("attack", 1, false);
									stBou.nextAction = "idle";

									versus.direction = 1;
									Logger.log(stBou.title + " attacked " + veBou.title, true);
								}
							} else {
								stBou.callBefore = delegate { return feelAfter(stBou.attackDuration, veBou); };
								stBou.callAfter = delegate { if (hurt(veBou)) { versus.stage = 3; } versus.wait = false; return true; };
								versus.wait = true;
								stBou.act("attack", 1, false);
								stBou.nextAction = "idle";

								versus.direction = 1;
								Logger.log(stBou.title + " attacked " + veBou.title, true);
							}
						}
					} else if (versus.stage == 3) { // We have a "winner"; end Conflict
						// Counts are refreshed so later reactions see that one side fainted.
						UpdateCount();

						if (stBou.health < 1) {
							Logger.log(veBou.title + " won the Conflict.", true);
							veBou.act("idle", 0, true);
						} else if (veBou.health < 1) {
							Logger.log(stBou.title + " won the Conflict.", true);
							stBou.act("idle", 0, true);
						}

						EndConflict(versus);
					}
				}
			}

			foreach (BeyBou b in bbs) {
				DoReaction(b);
			}

			yield return new WaitForSeconds(reactionDelay);
		}

		yield return null;
	}
}
