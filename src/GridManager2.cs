/*
 * Shows the id list from a chosen InputNotifier as a grid of slot images and passes the same list
 * on to its own listener. SetInput swaps sources, disabling the old one and subscribing UpdateGrid
 * to the new one. UpdateGrid resizes the grid to the id count and draws each slot from a per-id
 * sprite cache filled from Global.Catalog. It then prunes cached sprites no longer shown and
 * notifies, even after an error.
 */
using BelviRen;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GridManager2 : InputNotifier {
	public Text			label;
	public InputNotifier input;
	public GameObject	slotTemplate;
	public GridLayoutGroup		grid;
	public override string port {
		get {
			return input == null ? "" : input.port;
		}
	}

	public void SetInput(InputNotifier newInput) {
		// Dismember the actual
		if (input != null) {
			input.Disable();
		}
		input = newInput;
		label.text =  newInput == null ? "..." : newInput.port;
		if (input != null) {
			input.Enable(this.UpdateGrid);
		}
	}

	private List<int> inputIDs = new List<int>();
	/// <summary>
	/// Sprites by id, null ones included, so Global.Catalog is asked once per id while that id
	/// stays in the list.
	/// </summary>
	private Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();

	public void Show() {
		bool state = !gameObject.activeSelf;
		Show(state);
	}

	public void Show(bool state) {
		gameObject.SetActive(state);
		if (label != null) {
			if (label != null) {
				label.text = input == null ? "..." : input.port;
			}
			label.gameObject.SetActive(state);
		}
	}

	private void SetSlot(int which, int id) {
		Transform tr = grid.transform.GetChild(which);
		if (tr == null) {
			return;
		}
		Image slot = tr.GetComponent<Image>();
		Text text = tr.GetComponentInChildren<Text>(true);
		// Hide invalids
		if (!sprites.ContainsKey(id) && !Global.Catalog.has(id)) {
			slot.color = Colors.invisible;
			slot.sprite = null;
		} else {
			if (!sprites.ContainsKey(id)) {
				sprites.Add(id, Global.Catalog.getSprite(id));
			}
			var sprite = sprites[id];
			if (sprite == null) {
				// A null sprite hides the slot but leaves its previous sprite assigned.
				slot.color = Colors.invisible;
			} else {
				slot.color = Colors.visible;
				slot.sprite = sprite;
			}
		}
		text.text = "" + id;
	}

	/// <summary>
	/// Zeroes the ids UpdateGrid has just cached: with count 0 and slots [4, 6] the grid draws two
	/// slots labelled 0.
	/// </summary>
	private void ClearGrid() {
		for (var i = 0; i < inputIDs.Count; i++) {
			inputIDs[i] = 0;
		}
		sprites.Clear();
	}

	public void UpdateGrid(int count = 0, int[] slots = null, string error = null) {
		try {
			// Cache IDs
			inputIDs = slots == null ? new List<int>() : new List<int>(slots);
			label.color = error == null ? Colors.black : Colors.red;
			if (error != null) {
				label.text = error;
			}
			if (count == 0) {
				ClearGrid();
			}

            // Adds clones of slotTemplate or removes surplus children until the child count
            // matches the id count; 5 children and 3 ids removes children 3 and 4.
            if (grid.transform.childCount != inputIDs.Count)
            {
                if (grid.transform.childCount < inputIDs.Count)
                {
                    for (int i = grid.transform.childCount; i < inputIDs.Count; i++)
                    {
                        Instantiate(slotTemplate, Vector3.zero, Quaternion.identity, grid.transform);
                    }
                }
                else
                {
                    for (int i = inputIDs.Count; i < grid.transform.childCount; i++)
                    {
                        if (grid.transform.childCount <= i)
                        {
                            return;
                        }
                        Transform tr = grid.transform.GetChild(i);
                        if (tr != null)
                        {
                            // Destroy takes effect only at the end of the frame, so childCount
                            // stays the same during this loop, and SetActive hides the slot at
                            // once.
                            tr.gameObject.SetActive(false);
                            Destroy(tr.gameObject);
                        }
                    }
                }
            }


            // update slots
            for (int i = 0; i < inputIDs.Count; i++) {
				SetSlot(i, inputIDs[i]);
			}

			// Free memory from unused data
			List<int> used = new List<int>(sprites.Keys);
			for (int i = 0; i < used.Count; i++) {
				if (inputIDs.IndexOf(used[i]) < 0) {
					sprites.Remove(used[i]);
				}
			}
		} catch (Exception e) {
			label.color = Colors.red;
			Debug.LogWarningFormat("{0}@GridManager.UpdateGrid: {1}", e.GetType().Name, e.Message);
			Logger.log(string.Format("{0}@GridManager.UpdateGrid: {1}", e.GetType().Name, e.Message), true);
		}
		// Runs after the catch as well, so listeners get the cached ids even when drawing failed.
		if (notify != null) {
			notify.Invoke(inputIDs.Count, inputIDs.ToArray(), null);
		}
	}

	public int RemoveLast() {
		// Returns 0 when the input has no ManualInserter component, otherwise that component's
		// RemoveLast result.
		ManualInserter ins = input.GetComponent<ManualInserter>();
		if (ins != null) {
			return ins.RemoveLast();
		}
		return 0;
	}

	/// <summary>
	/// With a new listener the input is disabled and the listener stored; in every case the input
	/// is then enabled with UpdateGrid, rebuilding the chain from input to grid to listener.
	/// </summary>
	public override void Enable(NotifySlotChanges notifyWho = null) {
		if (notifyWho != null) {
			input.Disable();
			notify = notifyWho;
		}
		input.Enable(UpdateGrid);
	}

	public override void Disable() {
		if (input != null) {
			input.Disable();
		}
	}

}
