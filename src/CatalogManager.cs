/*
 * Reads an XML catalog of kits and Bou entries into static lists, keeps each Bou's position in the
 * file, and answers lookups by title or id. Setup lazily fills the shared state: root comes from
 * getContents or, failing that, the folder holding a catalog.xml found by findFile, while
 * document, catalog and order start empty. Load resets catalog and order, reads the XML through
 * LoadXML, and fills them. The XML comes from Unity Resources when internalCatalog is set,
 * otherwise from disk under Root. LoadXML also replaces document, which Save writes back and
 * get/getFirst query with XPath. Failures are appended, under a lock, to the shared errors list
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;
using System.Timers;
using System.Security;
using System.Collections;
using System.Xml.Serialization;
using System.Xml.XPath;
using static CatalogLoader;
using AwaitExtensions;

#region Details

/// <summary>
/// One Kit element: id from its attribute, name from the optional name attribute (empty when
/// absent), path from the element's text.
/// </summary>
public class KitDetails
{
	[XmlAttribute("id")]
	public int	id;
	public string	name;
	public string	path;
}

/// <summary>
/// One Bou element. Entries of type bundle fill only id, kit (-1 when absent), path and type; other
/// types also fill title, image and version, with kit and version defaulting to 0.
/// </summary>
public class BouDetails
{
	[XmlAttribute("id")]
	public int	id;
	public int	kit;
	public string	path;
	public string title;
	public string image;
	public string type;
	public int version;
}

/// <summary>
/// Holds the parsed kits and Bou entries; Load fills both lists by walking the XML itself, not
/// through XmlSerializer.
/// </summary>
[XmlRoot("Catalog")]
public class BouCatalog
{
	[XmlArray("Collection")]
	[XmlArrayItem("Kit")]
	[XmlArrayItem("Bou")]
	public List<KitDetails> Kit = new List<KitDetails>();
	public List<BouDetails>	Collection = new List<BouDetails>();
}
#endregion Details

public class CatalogManager {
	public static int timeout = 5;
	/// <summary>
	/// Shared by the static methods here and shown by EditorManager; every writer in this class
	/// locks it before adding.
	/// </summary>
	public static List<string> errors = new List<string>();
	/// <summary>
	/// When non-empty, Load reads the catalog from Unity Resources, and GetFullPath prefixes paths
	/// with this value instead of Root.
	/// </summary>
	public static string internalCatalog = null;

	/// <summary>
	/// Either a folder or the path of a catalog file; Root turns the latter into its folder.
	/// </summary>
	private static string root = "";
	private static XElement document = null;
	private static BouCatalog catalog = null;
	/// <summary>
	/// Maps each Bou id to its zero-based position among the Bou elements of the loaded file;
	/// getOrder reads it for sorting.
	/// </summary>
	private static Dictionary<int, int> order = null;

	public static bool isInternal {
		get {
			return internalCatalog != null && internalCatalog.Length > 0;
		}
	}

	/// <summary>
	/// Calls Setup first, so reading Root is enough to resolve the catalog folder; it is null when
	/// neither getContents nor findFile gave a location.
	/// </summary>
	public static string Root {
		get {
			Setup();
			if (File.Exists(root)) {
				return Path.GetDirectoryName(root);
			}
			return root;
		}
	}

	public static List<BouDetails> list {
		get {
			if (catalog != null) {
				return catalog.Collection;
			}
			return null;
		}
	}

	public static List<KitDetails> kitList {
		get {
			if (catalog != null) {
				return catalog.Kit;
			}
			return null;
		}
	}



#region Inicialisations

	/// <summary>
	/// Idempotent: each piece is created only while missing. When getContents returns nothing,
	/// findFile runs while root is still empty, so it searches only the working folder and
	/// persistentDataPath; a miss leaves root null, since Path.GetDirectoryName(null) is null, and
	/// a later call retries.
	/// </summary>
	private static void Setup() {
	   if (root == null || root.Length < 1) {
			root = getContents("config.txt");
			if (root == null || root.Length < 1) {
				root = findFile("catalog.xml", true);
				root = Path.GetDirectoryName(root);
			}
		}
		if (document == null) {
			document = new XElement("Catalog");
		}
		if (catalog == null) {
			catalog = new BouCatalog();
		}
		if (order == null) {
			order = new Dictionary<int, int>();
		}
	}
	/// <summary>
	/// Drops the parsed entries and the order map but keeps root and document, then recreates empty
	/// ones through Setup.
	/// </summary>
	public static void Clear(bool onlyAssets = false) {
		catalog = null;
		order = null;
		Setup();
	}

#endregion Inicialisations


	/*
	.____          _____ _   _ 
	|  _ \   /\   / ____| \ | |
	| |_) | /  \ | |  __|  \| |
	|  _ < / /\ \| | |_ | . `` |
	| |_) / ____ \ |__| | |\  |
	|____/_/    \_\_____|_| \_|
*/
	#region Loads

	private static XElement LoadXML(string target = "", XElement parent = null) {
		// On failure the error is logged and the previous document, or the empty Catalog element
		// made by Setup, is returned, so Load then finds no entries.
		try {
			// In internal mode target is a Resources asset name, which Load passes unchanged
			// (empty by default).
			if (isInternal) {
				document = XElement.Parse((Resources.Load(target) as TextAsset).text);
			} else {
				using (FileStream fs = new FileStream(target, FileMode.Open)) {
					document = XElement.Load(fs);
				}
			}
		} catch (Exception e) {
			lock (errors) {
				errors.Add(e.GetType().Name + "@CatalogManager.LoadXML(" + Path.GetFileNameWithoutExtension(target) + "): " + e.Message);
			}
		}
		return document;
	}

	public static int Load(string target = "") {
		Setup();
		// Clear empties catalog and order, so a second Load in one run does not repeat the ids.
		Clear(false);
		// CatalogLoader's error list is emptied here, while CatalogManager.errors keeps earlier
		// messages.
		CatalogLoader.errors.Clear();
		if (!isInternal) {
			if (target.Length < 1) {
				target = "catalog.xml";
			}
			// Reading Root runs Setup; null means no location was found, so nothing is loaded.
			string fullPath = Root;
			if (fullPath == null) {
				lock (errors) {
					errors.Add("Error@CatalogManager.Load: Missing 'config.txt' and 'catalog.xml'.");
				}
				return 0;
			}
			// With Root game/data and the default target this yields game/data/catalog.xml.
			target = Path.Combine(fullPath, target);
		}

		try {
			XElement doc = LoadXML(target);
			// A Kit without an id attribute throws here, and the catch ends the whole load with 0.
			foreach (XElement item in doc.Descendants("Kit")) {
				XAttribute xId = item.Attribute("id"), xName = item.Attribute("name");
				catalog.Kit.Add(
					new KitDetails {
						id = int.Parse(xId.Value),
						name = xName == null ? "" : xName.Value,
						path = item.Value
					}
				);
			}
			var descendants = doc.Descendants("Bou");
			// The zero-based index among Bou elements, in document order, that order records for
			// each id.
			var count = 0;
			foreach (XElement item in descendants) {
				// Internal Asset Bundle (Kits)
				XElement xType = item.Element("type");
				XAttribute xId = item.Attribute("id");
				XAttribute xKit = item.Attribute("kit");
				XAttribute xVer = item.Attribute("version");

				// Compared in lower case, so Bundle and BUNDLE also take this branch. A missing
				// type element, id attribute or path element throws and ends the load.
				if (xType.Value.ToLower(). Equals( "bundle" )) {
					catalog.Collection.Add(
						new BouDetails {
							id = int.Parse(xId.Value),
							kit = xKit == null ? -1 : int.Parse(xKit.Value),
							path = item.Element("path").Value,
							type = xType.Value
						}
					);
					// Dictionary.Add throws on a repeated id; the catch then logs it and returns
					// 0, though entries added before it stay in catalog.
					order.Add(int.Parse(xId.Value), count);
				}
				// Local Asset Bundle
				else {
					// Non-bundle entries also need title and image elements; either one missing
					// throws.
					catalog.Collection.Add(
						new BouDetails {
							id = int.Parse(xId.Value),
							kit = xKit == null ? 0 : int.Parse(xKit.Value),
							version = xVer == null ? 0 : int.Parse(item.Attribute("version").Value),
							path = item.Element("path").Value,
							title = item.Element("title").Value,
							image = item.Element("image").Value,
							type = xType.Value,
						}
					);
					order.Add(int.Parse(xId.Value), count);
				}
				count++;
			}
			// The result counts Bou entries only, not kits.
			return catalog.Collection.Count;
		} catch (Exception e) {
			lock (errors) {
				errors.Add(e.GetType().Name + "@CatalogManager.Load: " + e.Message);
			}
			return 0;
		}
	}

	/// <summary>
	/// Writes the shared document, that is, the last XML read by LoadXML, replacing any file at
	/// Root/path. It returns false when the write fails, and the stream is closed on both paths.
	/// </summary>
	public static bool Save(string path = "") {
		Setup();
		if (path.Length < 1) {
			path = "catalog.xml";
		}
		string fullPath = Path.Combine(Root, path);

		Debug.Log("CatalogManager.Save: " + fullPath);
		FileStream output = null;
		try {
			output = new FileStream(fullPath, FileMode.Create); 
			document.Save(output);
			output.Close();
			return true;
		} catch  {
		}
		output?.Close();
		return false;
	}

	#endregion Loads

	/// <summary>
	/// In internal mode the extension is dropped and the parts are joined with '/': a/b.xml becomes
	/// internalCatalog/a/b, while a bare b.xml gives internalCatalog//b because its directory part
	/// is empty.
	/// </summary>
	public static string GetFullPath(string path = "") {
		Setup();
		if (isInternal) {
			string folder = Path.GetDirectoryName(path)+"/"+Path.GetFileNameWithoutExtension(path);
			return $"{ internalCatalog }/{ folder }";
		}
		return Path.Combine(Root, path);
	}

	/*
	.____     ____   ________    ________                   
	|  _ \   / __ \ |___  /\ \  / /  ____|                  
	| |_) | | |  | |   / /  \ /  /| |__      ___  _   _ _ __ 
	|  _ <  | |  | |  / /    X / |  __|    / __|| | | |  __|
	| |_) | | |__| | / /    / \ | |____  _| (__ | |_| | |   
	|____/   \____/ /_/    /_/\_\______|(_)\___| \__,_|_|   
*/
	#region Querys

	public static string GetURI(string path) {
		Setup();
		return "file:///"+Path.Combine(root, path);
	}

	public static int count {
		get {
			if (catalog == null) {
				return 0;
			}
			return catalog.Collection.Count;
		}
	}

	/// <summary>
	/// Linear search that returns the first entry with exactly this title. Bundle entries have no
	/// title, so they never match a non-null title; a null catalog throws inside the try and yields
	/// -1.
	/// </summary>
	public static int getID(string title) {
		try {
			foreach (var bd in catalog.Collection) {
				if (bd.title == title) {
					return bd.id;
				}
			}
		} catch  {
		}
		return -1;
	}

	/// <summary>
	/// Same search as getID, but an unknown title gives 0, which is also the default kit of
	/// non-bundle entries.
	/// </summary>
	public static int getKIT(string title) {
		try {
			foreach (var bd in catalog.Collection) {
				if (bd.title == title) {
					return bd.kit;
				}
			}
		} catch {
		}
		return 0;
	}

	/// <summary>
	/// An unknown title makes getID return -1, whose lookup throws unless -1 is a key, so the
	/// result is -1 and callers sorting by it place such titles first.
	/// </summary>
	public static int getOrder(string title) {
		try {
			return order[getID(title)];
		} catch  {
		}
		return -1;
	}

	/// Path finders
	public static string findFile(string target, bool UseOtherPaths = false) {
		// An empty target gives null. Only the top level of each folder is scanned, with a
		// case-sensitive name comparison. The working folder is searched first, then, when
		// UseOtherPaths is set, root and persistentDataPath, and the first match wins. Exceptions
		// from these steps are held back and added to errors only when nothing is found.
		if (target.Length < 1) {
			return null;
		}
		List<string> critical = new List<string>();
		string fullPath = System.IO.Path.GetFullPath(".");
		// Test with local path
		try {
			foreach (string e in new List<string>(Directory.EnumerateFiles(fullPath))) {
				if (Path.GetFileName(e) == target) {
					return e;
				}
			}
		} catch (Exception e) {
			critical.Add(e.GetType().Name + "@CatalogManager.FindFile(" + target + ").1: " + e.Message);
		}
		if (UseOtherPaths) {
			// Try on Root/ConfigRoot
			try {
				// The root may not exist
				if (root != null && root.Length > 0) {
					// Special case the target == root
					if (File.Exists(root)) {
						// When root names an existing file, the folder holding it is returned, not
						// a file matching target.
						return Root;
					}
					foreach (string e in new List<string>(Directory.EnumerateFiles(root))) {
						if (Path.GetFileName(e) == target) {
							return e;
						}
					}
				}
			} catch (Exception e) {
				critical.Add(e.GetType().Name + "@CatalogManager.FindFile(" + target + ").2: " + e.Message);
			}

			// Try on devices paths
			try {
				fullPath = Application.persistentDataPath;
				foreach (string e in new List<string>(Directory.EnumerateFiles(fullPath))) {
					if (Path.GetFileName(e) == target) {
						return e;
					}
				}
			} catch (Exception e) {
				critical.Add(e.GetType().Name + "@CatalogManager.FindFile(" + target + ").3: " + e.Message);
			}
		}
		
		if (critical.Count > 0) {
			lock (errors) {
				errors.AddRange(critical);
			}
		}
		return null;
	}

	/// get Directories
	public static string getContents(string file) {
		// The file argument is not used; the result is Global.resourcesRoot.
		return Global.resourcesRoot;
	}
	
	public static string getPath(int id) {
		try {
			return "";
		} catch {
		}
		return null;
	}

	public static IEnumerable<XElement> get(int id, string path = "") {
		Setup();
		// Builds an XPath such as /Bou[@id = '7']/title for id 7 and path title; with an empty
		// path only the Bou element itself is selected.
		return document.XPathSelectElements("/Bou[@id = '" + id + "']" + (path.Length > 0 ? "/" + path : ""));
	}

	public static IEnumerable<XElement> get(XElement root, string path = "") {
		Setup();
		// Unlike the id overload, the path is evaluated as given against the passed element.
		return root.XPathSelectElements(path);
	}

	internal static XElement getFirst(int id, string path = "") {
		Setup();
		// Materializes the same query as get and returns its first match, or null.
		List<XElement> search = new List<XElement>(document.XPathSelectElements("/Bou[@id = '" + id + "']" + (path.Length > 0 ? "/" + path : "")));

		return search.Count > 0 ? search[0] : null;

	}

	#endregion Querys

}
