/*
 * Lets the user build an id list by hand: a child Dropdown lists the loaded Bou assets in catalog
 * order, and a child Button shows the chosen one's sprite. Put, Clear and RemoveLast change the
 * list and report the count and ids to the listener that Start registers, bpt.UpdateSlots.
 */
using BelviRen;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ManualInserter2 : InputNotifier
{
	public override string port {
		get {
			return "Manual";
		}
	}

	public Bouppeteer3 bpt;

	private Dropdown dropdown;
	private Button button;

	/// <summary>
	/// Use this for initialization
	/// </summary>
	public void Start() {
		// Runs before the early return, so every Start call registers bpt.UpdateSlots again.
		Enable(bpt.UpdateSlots);
		if (dropdown != null && button != null) {
			return;
		}
		dropdown = GetComponentInChildren<Dropdown>();
		button = GetComponentInChildren<Button>();
		// Without Global.Catalog both controls stay disabled and no options are built.
		if (Global.Catalog == null) {
			dropdown.interactable = false;
			button.interactable = false;
			return;
		}
		Refresh();
	}

	public void Refresh() {
		// While the first child is hidden nothing is rebuilt, and the controls keep their previous
		// state.
		if (!transform.GetChild(0).gameObject.activeSelf) {
			return;
		}

        List<Bou> bous = new List<Bou>();

        foreach (KeyValuePair<int, GameObject> obj in CatalogLoader.assets)
        {
            GameObject go = obj.Value;
            try
            {
                Bou bou = go.GetComponent<Bou>();
                if (bou == null)
                {
                    continue;
                }
                bous.Add(bou);
            }
            catch (System.Exception ex)
            {
                Debug.Log(ex);
            }
        }
        IOrderedEnumerable<Bou> ordered = bous.OrderBy(e => CatalogManager.getOrder(e.title));

        List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
        foreach (Bou bou in ordered)
        {
            try
            {
                options.Add(new Dropdown.OptionData(bou.title, bou.sprite));
            }
            catch (System.Exception ex)
            {
                Debug.Log(ex);
            }
        }
        dropdown.options = options;
		Select();
		dropdown.interactable = true;
		button.interactable = true;
	}

	public void Select() {
		Image pic = button.GetComponent<Image>();
		try {
			var option = dropdown.options[dropdown.value];
			pic.sprite = option.image;
		} catch {
			pic.sprite = null;
		}
	}
	private List<int> slots = new List<int>();

	public void Put() {
		try {
			if (!button.interactable) {
				return;
			}
			// The dropdown text is mapped back to an id by title; a title missing from the catalog
			// gives -1, which is then added like any other id.
			int no = CatalogManager.getID(dropdown.options[dropdown.value].text);
			if (slots.IndexOf(no) >= 0) {
				return;
			}
			slots.Add(no);
			notify(slots.Count, slots.ToArray(), null);
		} catch (System.Exception e) {
			Debug.LogWarningFormat("{0}@ManualInserter2.Put: {1}", e.GetType(), e.Message);
		}
	}

	public void Clear() {
		slots.Clear();
		notify(0, null, null);
	}

	/// <summary>
	/// Returns the removed id, or 0 when the list is empty, in which case listeners are not
	/// notified.
	/// </summary>
	public int RemoveLast() {
		if (slots.Count < 1) {
			return 0;
		}
		int index = slots.Count - 1;
		int no = slots[index];
		slots.RemoveAt(index);
		if (notify != null) {
			notify.Invoke(slots.Count, slots.ToArray(), null);
		}
		return no;
	}
}
