/*
 * Runs the catalog editor screen. On start it looks for catalog.xml; if found, it loads it through
 * a CatalogLoader with a progress bar, otherwise errorPanel explains why. Refresh fills a dropdown
 * with the loaded Bou assets in catalog order, and Select copies the chosen entry into the id,
 * folder and image fields. Put appends the chosen id to slots and passes the list to the
 * registered listener, while Update's keys clear, pop or toggle and send slots straight to bpt.
 */
using BelviRen;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.IO;
using UnityEngine.SceneManagement;

public class EditorManager : InputNotifier
{
	public Dropdown			dropdown;
	public InputField		identifier;
	public InputField		folder;
	public Button			image;
	public Button			reload;

	// Sync with StackManager
	public Bouppeteer2		bpt;
	public Stage2			stage;

	public Text				errorPanel;

	public Image progressFrontBar;
	public RectTransform	progressRect;

	/// <summary>
	/// Created once in Start as a component on this object; its presence marks that setup has
	/// already run.
	/// </summary>
	private CatalogLoader	Catalog;


	/// <summary>
	/// Use this for initialization
	/// </summary>
	public void Start() {
		// The null check keeps a repeated Start from adding a second CatalogLoader or hiding the
		// interface again.
		if (Catalog == null) {
			Catalog = gameObject.AddComponent<CatalogLoader>();
			Enable(bpt.UpdateSlots);
			ShowInterface(false);
		}
		// Image and reload stay disabled until Refresh has filled the dropdown.
		image.interactable = false;
		reload.interactable = false;
		Color color = Colors.main;
		if (progressFrontBar != null) {
			progressFrontBar.color = new Color(color.r, color.g, color.b, 0.5f);
		}

		// Show interface if there is a catalog.xml (Root first: findFile also looks in its folder)
		string fullPath = CatalogManager.Root;
		string catalogFile = CatalogManager.findFile("catalog.xml", /* UseOtherPaths */true);
		if (catalogFile != null && catalogFile.Length > 0) {
			Load();
		} else {
			// The message covers three cases: a known Root, no config value at all, or a config
			// value that still found no catalog.
			string text = "catalog.xml not found";
			string config = CatalogManager.getContents("config.txt");
			if (fullPath != null && fullPath.Length > 0) {
				text = text + " at:\n" + CatalogManager.Root;
			} else if (config == null || config.Length < 1) {
				text = text + "!\n\nCreate a config.txt at:\n" + Directory.GetCurrentDirectory() + "\n";
			} else {
				text = text + "!\n\nFound a config.txt points to:\n" + config;
			}
			if (CatalogManager.errors.Count > 0) {
				text += "\n\nErrors:\n";
				foreach (string error in CatalogManager.errors) {
					text = text + error + "\n";
				}
			}
			errorPanel.text = text;
			errorPanel.gameObject.SetActive(true);
			image.interactable = false;
			ShowInterface(false);
		}
	}

	public void Save(string path = "catalog.xml") {
		CatalogManager.Save(path);
	}

	public async void Load(string path = "") {
		if (path.Length < 1) {
			path = "catalog.xml";
		}
		// The width is read before the bar is shrunk to zero; a progress fraction p then sets the
		// bar to p times it, so 0.5 on a 200-wide bar gives 100.
		float progressMax = progressRect.rect.width;
		progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 0);
		System.Action<float> action = (float p) => {
			float size = p * progressMax;
			progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, size);
		};
		// Because this method is async void, callers get no signal when loading ends, so the UI
		// updates below run only after the await.
		await Catalog.LoadAll(path, action);

		if (CatalogLoader.errors.Count > 0) {
			errorPanel.text = "";
			foreach (string error in CatalogLoader.errors) {
				Debug.LogWarning(error);
				errorPanel.text += error + "\n";
				errorPanel.gameObject.SetActive(true);
			}
		}
		// The panel must be active before Refresh, which returns early while it is hidden.
		ShowInterface(true);
		ShowProgress(false);
		Refresh();
	}

	/// <summary>
	/// Clears both catalog states and reloads the current scene, so a fresh Start runs.
	/// </summary>
	public void Reload() {
		CatalogManager.Clear(false);
		Catalog.Clear();
		SceneManager.LoadScene( SceneManager.GetActiveScene().name );
	}

	public void Refresh() {
		// The first child is the editor panel; nothing is built while it is hidden.
		if (!transform.GetChild(0).gameObject.activeSelf) {
			return;
		}
		
		List<Bou> bous = new List<Bou>();

		foreach (KeyValuePair<int, GameObject> obj in CatalogLoader.assets) {
			GameObject go = obj.Value;
			try {
				Bou bou = go.GetComponent<Bou>();
				if (bou == null) {
					continue;
				}
				bous.Add(bou);
			} catch (System.Exception ex) {
				Debug.Log(ex);
			}
		}
		// Titles unknown to the catalog get order -1 and come first; OrderBy keeps equal keys in
		// their asset order.
		IOrderedEnumerable<Bou> ordered = bous.OrderBy(e => CatalogManager.getOrder(e.title));

		List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
		foreach (Bou bou in ordered) {
			try {
				options.Add(new Dropdown.OptionData(bou.title, bou.sprite));
			} catch (System.Exception ex) {
				Debug.Log(ex);
			}
		}
		dropdown.options = options;
		Select();
		image.interactable = true;
		reload.interactable = true;
	}

	public void Select() {
		Image pic = image.GetComponent<Image>();
		try {
			// An empty option list or an out-of-range value throws here and leaves all three
			// fields blank.
			var option = dropdown.options[dropdown.value];
			identifier.text = CatalogManager.getID(option.text).ToString();
			folder.text = option.text;
			pic.sprite = option.image;
		} catch {
			identifier.text = "";
			folder.text = "";
			pic.sprite = null;
		}
	}

	public void Put() {
		try {
			// image becomes interactable only after Refresh, so Put does nothing before a catalog
			// is shown.
			if (!image.interactable) {
				return;
			}
			int no = CatalogManager.getID(dropdown.options[dropdown.value].text);
			// An id already present is ignored, so slots holds each id once.
			if (slots.IndexOf(no) >= 0) {
				return;
			}
			slots.Add(no);
			notify(slots.Count, slots.ToArray(), null);
		} catch (System.Exception e) {
			Debug.LogWarningFormat("{0}@EditorManager.Put: {1}", e.GetType(), e.Message);
		}
	}

	public void Clear() {
		slots.Clear();
		notify(0, null, null);
	}

	private void ShowInterface(bool enable = false) {
		GameObject go = transform.GetChild(0).gameObject;
		stage.ShowDebugArea = enable;
		go.SetActive(enable);
	}

	private void ShowProgress(bool enable = false) {
		progressRect.transform.parent.gameObject.SetActive(enable);
	}

	private void ToggleInterface() {
		GameObject go = transform.GetChild(0).gameObject;
		bool enable = !go.activeSelf;
		stage.ShowDebugArea = enable;
		go.SetActive(enable);
	}


	/// <summary>
	/// Chosen ids in insertion order; Backspace removes the most recent one.
	/// </summary>
	private List<int> slots = new List<int>();

	private void Update() {
		//  TAB
		if (Input.GetKeyDown(KeyCode.Tab)) {
			ToggleInterface();
			return;
		}
		//  ENTER
		if (Input.GetKeyDown(KeyCode.Return)) {
			// Enter clears the list and tells bpt with a zero count and a null array, bypassing
			// the listener registered through Enable.
			errorPanel.text = "";
			slots.Clear();
			bpt.UpdateSlots(0, null, null);
			return;
		}
		//  Back Space
		if (Input.GetKeyDown(KeyCode.Backspace)) {
			if (slots.Count > 0) {
				slots.RemoveAt(slots.Count - 1);
			}
			bpt.UpdateSlots(slots.Count, slots.ToArray(), null);
			return;
		};
	}
}
