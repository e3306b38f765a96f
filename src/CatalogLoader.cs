/*
 * Builds one inactive template GameObject per catalog entry that CatalogManager lists, reading the
 * entry's XML nodes and fetching its images, sounds, Spine skeletons, particle effects and asset
 * bundles from disk or from Resources. BuildAllCatalog preloads the kit sprites and starts a
 * BuildTemplate task for each id not yet cached; BuildTemplate switches on the entry type to a
 * Load method that adds the matching BelviRen component and child objects to a template parked
 * under a CatalogCache object. Finished templates are stored in the static assets dictionary keyed
 * by id, and copyBou, getSprite and the skin helpers read from it. The public Load*Data and
 * Unload*Data methods find a template again by id and title and add or strip its children. Most
 * failures become "Kind@Method(name): message" strings in the static errors list, and the Fetch
 * helpers return null. Awake must run first, because it creates the static caches and finds the
 * loading slider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Xml.Linq;
using Spine.Unity;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine.UI;

using Numba.Awaiting.Extend;

/// <summary>
/// Handles the loading of all the assets of Bous using the Catalog XML document
/// </summary>
public class CatalogLoader : MonoBehaviour {
    
    /// <summary>
    /// Cache for all the assets loaded
    /// </summary>
    public static Dictionary<int, Sprite> kits = null;
    /// <summary>
    /// Built templates keyed by catalog id. BuildTemplate adds to it, BuildAllCatalog skips ids
    /// already present and Clear empties it. Being static, it outlives this component and is shared
    /// by every CatalogLoader instance.
    /// </summary>
    public static Dictionary<int, GameObject> assets = null;
    /// <summary>
    /// Particle prefabs keyed by the name that an effect's type attribute and the puff
    /// instantiations use. An unknown key throws KeyNotFoundException, which LoadParticleSystem
    /// catches and records.
    /// </summary>
    public static Dictionary<string, UnityEngine.Object> prefabs = null;
    /// <summary>
    /// Material assets keyed by the name that an effect's material element or texture shader
    /// attribute gives. The dictionary hands back the same Material object on each lookup, so a
    /// name or texture set on it is seen by every user of that key.
    /// </summary>
    public static Dictionary<string, Material> materials = null;

    /// <summary>
    /// Hold errors that occur during the building of the catalog
    /// </summary>
    public static List<string> errors = new List<string>();
    /// <summary>
    /// Pivot at the middle of a sprite (0.5, 0.5), passed to FetchSprite for mood sprites and for
    /// the free and held item sprites.
    /// </summary>
    private Vector2 Center = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// Pivot at the bottom middle of a sprite (x 0.5, y 0), passed to FetchSprite for action
    /// sprites.
    /// </summary>
    private Vector2 hCenter = new Vector2(0.5f, 0f);

    /// <summary>
    /// Parent for every non-bundle template. BuildAllCatalog creates it lazily as a child of this
    /// object, so it must exist before BuildTemplate runs; otherwise the parenting step throws and
    /// the build is recorded as failed.
    /// </summary>
    GameObject cache;
    /// <summary>
    /// Template that the latest public Load*Data or Unload*Data call resolved. Each of those
    /// methods overwrites it before use, so between calls it only holds the last target.
    /// </summary>
    public GameObject templatw;
    /// <summary>
    /// Number of builds started. It is kept across BuildAllCatalog calls and is not reset in this
    /// class; it drives the loading slider.
    /// </summary>
    private float buildsStarted;
    /// <summary>
    /// Strips spaces, tabs, carriage returns and line feeds from both ends. Sprite paths go through
    /// it, so text wrapped onto its own line inside a free or held element still resolves to the
    /// file name.
    /// </summary>
    string trim(string str) {
        return str.Trim(new char[]{' ', '\n', '\r', '\t'});
    }

    private float progressMax;
    /// <summary>
    /// Last slider value: buildsStarted divided by the number of catalog entries.
    /// </summary>
    private float value;

    /// <summary>
    /// Loading slider object. Awake finds it as the first child of the object named
    /// FindLoadingRect, and BuildAllCatalog reads a Slider component from it.
    /// </summary>
    public GameObject loadProg;

    /// <summary>
    /// Each static cache is created only while it is still null, so a second CatalogLoader reuses
    /// what the first one loaded instead of loading the prefabs again. The errors list is created
    /// when the type is initialised, not here.
    /// </summary>
    public void Awake() {
        if (kits == null) kits = new Dictionary<int, Sprite>();
        if (assets == null) assets = new Dictionary<int, GameObject>();
        if (prefabs == null) {
            prefabs = new Dictionary<string, UnityEngine.Object>();
            // Resources.Load returns null for a path with no asset, and that null is still stored
            // under its key rather than skipped.
            prefabs.Add("PuffIn", Resources.Load("Particle/PuffIn"));
            prefabs.Add("PuffOut", Resources.Load("Particle/PuffOut"));
            prefabs.Add("Emission", Resources.Load("Particle/Emission"));
            prefabs.Add("Cone", Resources.Load("Particle/Cone"));
            prefabs.Add("Snow", Resources.Load("Particle/Snow"));
            prefabs.Add("Rain", Resources.Load("Particle/Rain"));
            prefabs.Add("Butterfly", Resources.Load("Particle/Butterfly"));
            prefabs.Add("Shine", Resources.Load("Particle/Shine"));
            prefabs.Add("Fireflies", Resources.Load("Particle/Fireflies"));
            prefabs.Add("Heart", Resources.Load("Particle/Heart"));
        }
        if (materials == null) {
            materials = new Dictionary<string, Material>();
            // The cast throws InvalidCastException if the asset found is not a Material; a missing
            // asset is stored as null.
            materials.Add("Standard", (Material)Resources.Load("Material/Standard"));
            materials.Add("Unlit/Transparent", (Material)Resources.Load("Material/Unlit_Transparent"));
        }

        // GameObject.Find only sees active objects, so FindLoadingRect must be active when Awake
        // runs, and it must have at least one child.
        loadProg = GameObject.Find("FindLoadingRect").transform.GetChild(0).gameObject;
        // Hidden at start; BuildAllCatalog shows it while building.
        loadProg.SetActive(false);
    }

    /// <summary>
    /// Clear the loaded catalog
    /// </summary>
    public void Clear() {
        // Unloads every AssetBundle together with the objects loaded from them (argument true) and
        // empties Unity's download cache. Kits, prefabs and materials stay; the template
        // GameObjects are not destroyed by this method, only dropped from the dictionary, so the
        // next BuildAllCatalog rebuilds every id.
        AssetBundle.UnloadAllAssetBundles(true);
        Caching.ClearCache();
        assets.Clear();
    }
    
    /// <summary>
    /// Fetch the requested Texture2D from UnityWebRequest
    /// </summary>
    /// <param name="path">Texure Location</param>
    /// <returns>The requested Texture2D, null when unsuccessful</returns>
    private async Task<Texture2D> FetchTexture(string path) {
        // The path is resolved first, so error messages and the loaded texture's name use the full
        // path.
        path = CatalogManager.GetFullPath(path);

        // Internal catalogs read from Resources without awaiting anything. A texture that
        // Resources cannot find returns null with no entry added to errors.
        if (CatalogManager.isInternal) {
            return Resources.Load(path, typeof(Texture2D)) as Texture2D;
        } else if (!File.Exists(path)) {
            lock (errors) { errors.Add("Warning@FetchTexture(" + path + "): Not found."); }
            return null;
        }
        Texture2D res = null;
        // new Uri throws UriFormatException if GetURI gives a malformed string; that is not caught
        // here and goes to the caller.
        Uri uri = new Uri(CatalogManager.GetURI(path));
        using (var www = UnityWebRequestTexture.GetTexture(uri)) {
            // A negative CatalogManager.timeout leaves the request's own default untouched; zero
            // or more is copied across.
            if (CatalogManager.timeout >= 0) www.timeout = CatalogManager.timeout;
            // The await resumes once the request has finished, successful or not; the flags below
            // tell which.
            await www.SendWebRequest();
            if (www.isNetworkError || www.isHttpError) {
                lock (errors) { errors.Add((www.isNetworkError ? "NetworkError" : "HttpError") + "@FetchTexture(" + path + "): " + www.error); }
            } else {
                res = DownloadHandlerTexture.GetContent(www);
                // Named after the file without its extension, so a texture at leaves/big.png is
                // named big.
                res.name = Path.GetFileNameWithoutExtension(path);
            }
        }
        return res;
    }

    /// <summary>
    /// Fetch the requested Sprite using a local image
    /// </summary>
    /// <param name="path">Sprite Location</param>
    /// <param name="pivot">Sprite Anchor (Pivot)</param>
    /// <returns>The requested Sprite, null when unsuccessful</returns>
    private async Task<Sprite> FetchSprite(string path, Vector2? pivot =null) {
        path = CatalogManager.GetFullPath(path);
        Sprite res = null;

        if (CatalogManager.isInternal) {
            Texture2D tex = Resources.Load(path, typeof(Texture2D)) as Texture2D;
            // A missing internal texture returns null without recording anything, unlike the file
            // branch below, which adds a Warning.
            if (tex == null) return null;
            // The rect covers the whole texture, so the sprite is the full image. A null pivot
            // becomes Vector2.zero, the bottom-left corner in Sprite.Create's normalised pivot
            // space.
            res = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), pivot.HasValue ? pivot.Value : Vector2.zero);
            res.name = Path.GetFileNameWithoutExtension(path);
            return res;
        } else if (!File.Exists(path)) {
            // Same not-found rule as FetchTexture: a Warning entry and a null result.
            lock (errors) { errors.Add("Warning@FetchSprite(" + path + "): Not found."); }
            return null;
        }
        Uri uri = new Uri(CatalogManager.GetURI(path));
        using (var www = UnityWebRequestTexture.GetTexture(uri)) {
            if (CatalogManager.timeout >= 0) www.timeout = CatalogManager.timeout;
            await www.SendWebRequest();
            if (www.isNetworkError || www.isHttpError) {
                lock (errors) { errors.Add((www.isNetworkError ? "NetworkError" : "HttpError") + "@FetchSprite(" + path + "): " + www.error); }
            } else {
                Texture2D tex = DownloadHandlerTexture.GetContent(www);
                // Same full-image rect and pivot default as the internal branch, applied to the
                // downloaded texture.
                res = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), pivot.HasValue ? pivot.Value : Vector2.zero);
                res.name = Path.GetFileNameWithoutExtension(path);
            }
        }
        return res;
    }

    /// <summary>
    /// Fetch the requested AudioClip using a local music file
    /// </summary>
    /// <param name="path">AudioClip Location</param>
    /// <returns>The requested AudioClip, null when unsuccessful</returns>
    private async Task<AudioClip> FetchAudio(string path) {
        path = CatalogManager.GetFullPath(path);
        AudioClip res = null;

        // Internal audio comes straight from Resources, null when nothing matches, with no error
        // entry.
        if (CatalogManager.isInternal) {
            return Resources.Load(path, typeof(AudioClip)) as AudioClip;
        } else if (!File.Exists(path)) {
            lock (errors) { errors.Add("Warning@FetchAudio(" + path + "): Not found."); }
            return null;
        }
        Uri uri = new Uri(CatalogManager.GetURI(path));
        // AudioType.UNKNOWN asks Unity to work out the audio format itself instead of fixing one
        // type for every file.
        using (var www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.UNKNOWN)) {
            if (CatalogManager.timeout >= 0) www.timeout = CatalogManager.timeout;
            await www.SendWebRequest();
            if (www.isNetworkError || www.isHttpError) {
                lock (errors) { errors.Add((www.isNetworkError ? "NetworkError" : "HttpError") + "@FetchAudio(" + path + "): " + www.error); }
            } else {
                // The clip is named after its file without extension, the name that LoadStateData
                // logs.
                res = DownloadHandlerAudioClip.GetContent(www);
                res.name = Path.GetFileNameWithoutExtension(path);
            }
        }
        return res;
    }

    /// <summary>
    /// Fetch the requested AssetBundle 
    /// </summary>
    /// <param name="bd">The BouDetails object to use</param>
    /// <returns>The requested AssetBundle, null when unsuccessful</returns>
    private async Task<AssetBundle> FetchBundle(BouDetails bd) {
        // Errors below quote bd.path as written in the catalog, while the request uses the
        // resolved path.
        string path = CatalogManager.GetFullPath(bd.path);
        AssetBundle res = null;

        // There is no internal branch, so a bundle is always read from a file that must exist on
        // disk.
        if (!File.Exists(path)) {
            lock (errors) { errors.Add("Warning@FetchBundle(" + bd.path + "): Not found."); }
            return null;
        }
        Uri uri = new Uri(CatalogManager.GetURI(path));
        using (var www = UnityWebRequestAssetBundle.GetAssetBundle(uri)) {
            if (CatalogManager.timeout >= 0) www.timeout = CatalogManager.timeout;
            await www.SendWebRequest();
            if (www.isNetworkError || www.isHttpError) {
                lock (errors) { errors.Add((www.isNetworkError ? "NetworkError" : "HttpError") + "@FetchBundle(" + bd.path + "): " + www.error); }
            } else {
                // DownloadHandlerAssetBundle.GetContent returns the loaded bundle; BuildTemplate
                // then loads its assets and unloads it.
                res = DownloadHandlerAssetBundle.GetContent(www);
                // The bundle is named after the catalog path's file name without extension.
                res.name = Path.GetFileNameWithoutExtension(bd.path);
            }
        }
        return res;
    }

    /// <summary>
    /// Fetch the requested text
    /// </summary>
    /// <param name="path">File Location</param>
    /// <returns>The File's text, null when unsuccessful</returns>
    private async Task<string> FetchText(string path) {
        // Used for the Spine skeleton and atlas text, which are always read from files.
        path = CatalogManager.GetFullPath(path);
        string res = null;

        // No internal branch here either: the text file must exist on disk.
        if (!File.Exists(path)) {
            lock (errors) { errors.Add("Warning@FetchText(" + path + "): Not found."); }
            return null;
        }
        Uri uri = new Uri(CatalogManager.GetURI(path));
        using (var www = UnityWebRequest.Get(uri)) {
            if (CatalogManager.timeout >= 0) www.timeout = CatalogManager.timeout;
            await www.SendWebRequest();
            if (www.isNetworkError || www.isHttpError) {
                lock (errors) { errors.Add((www.isNetworkError ? "NetworkError" : "HttpError") + "@FetchText(" + path + "): " + www.error); }
            } else {
                // The body is decoded as text by the download handler; on failure res stays null.
                res = www.downloadHandler.text;
            }
        }
        return res;
    }

	/// <summary>
	/// Builds a Spine SkeletonAnimation at runtime from one folder: the last .json file listed is
	/// the skeleton, the last .txt file the atlas, and every image file a texture page. Returns
	/// null for internal catalogs, a folder lacking either file, an atlas or skeleton that fails to
	/// load, or any exception in the try block, recording the reason. errorCount keeps later
	/// messages quiet once one has been written, so a failed atlas hides the wrong-Spine-version
	/// text.
	/// </summary>
	private async Task<SkeletonAnimation> LoadSkeletonAnimation(string title, string meshRoot) {
        int errorCount = 0;
        string path = CatalogManager.GetFullPath(meshRoot);
        // Internal catalogs get null here; the callers that support them load a prefab from
        // Resources instead.
        if (CatalogManager.isInternal) return null;

        // find all meshes first
        string fileSkelJson = "";
        string fileAtlasTXT = "";
        List<string> fileTextures = new List<string>();
        // Directory.GetFiles is not recursive and throws DirectoryNotFoundException for a missing
        // folder. This runs outside the try block below, so that exception goes to the caller.
        foreach (string curFile in Directory.GetFiles(path)) {
            // The extension match ignores case, so Hero.PNG and hero.png both count as textures.
            // With two .json or two .txt files, whichever GetFiles lists last is used.
            switch (Path.GetExtension(curFile).ToUpperInvariant()) {
                case ".TXT":
                    fileAtlasTXT = curFile;
                    break;
                case ".JSON":
                    fileSkelJson = curFile;
                    break;
                case ".PNG":
                case ".JPG":
                case ".JPEG":
                case ".GIF":
                case ".TGA":
                    // Every image found becomes a texture page candidate, in GetFiles order.
                    fileTextures.Add(curFile);
                    break;
            }
        }

        // do loading
        try {
            // A folder lacking either a .json or a .txt file exits here with a warning.
            if (!File.Exists(fileSkelJson) || !File.Exists(fileAtlasTXT)) {
                lock (errors) { errors.Add("Warning@LoadSkeletonAnimation(" + title + "): Mesh folder is empty."); }
                return null;
            }

            // get skeleton json
            string text = await FetchText(fileSkelJson);
            // Both texts are fetched in turn and wrapped as TextAssets, the form the Spine
            // runtime-instance factories take. The skeleton asset is named title_JSON.
            TextAsset skelData = new TextAsset(text);
            skelData.name = title + "_JSON";

            // skeleton atlas
            text =await FetchText(fileAtlasTXT);
            TextAsset atlas = new TextAsset(text);

            // texture(s)
            List<Texture2D> textures = new List<Texture2D>();
            // Textures that fail to load are skipped, so the array passed to the atlas holds only
            // the pages that loaded.
            foreach (string texPath in fileTextures) {
				Texture2D tex = await FetchTexture(texPath);
                if (tex != null) {
                    // Each page is named after its file without extension; the Spine atlas matches
                    // its page names against texture names.
                    tex.name = Path.GetFileNameWithoutExtension(texPath);
                    textures.Add(tex);
                }
            }

            // material
            Material mat = new Material(Shader.Find("Spine/Skeleton"));
            // The material uses Shader.Find, which returns null when the Spine/Skeleton shader is
            // not included in the build.
            mat.name = title + "_Material";

            // assets
            AtlasAssetBase atlasBase = null;
            SkeletonDataAsset skelAsset = null;
            SkeletonAnimation animRes = null;
            // The final true asks Spine to initialise the atlas at once, so GetAtlas below already
            // reports whether the text and textures loaded.
            atlasBase = SpineAtlasAsset.CreateRuntimeInstance(atlas, textures.ToArray(), mat, true);
            atlasBase.name = title + "_Atlas";
            // An atlas failure is recorded and counted, but loading continues so that the skeleton
            // step can still try.
            if (atlasBase.GetAtlas() == null) {
                lock (errors) { errors.Add("Warning@BuildSkeletonAnimation(" + title + "): Unable to load atlas/textures."); }
                errorCount++;
            }
            // 0.01 is the skeleton scale: export units are multiplied by it, so 100 units in the
            // JSON become 1 Unity unit. The final true initialises the asset immediately.
            skelAsset = SkeletonDataAsset.CreateRuntimeInstance(skelData, atlasBase, true, 0.01f);
            skelAsset.name = title + "_Skeleton";
            // GetSkeletonData(true) parses the JSON in quiet mode, so Spine writes no log of its
            // own; null means the JSON could not be read against this atlas and runtime.
            if (skelAsset.GetSkeletonData(true) == null) {
                if (errorCount < 1) {
                    lock (errors) { errors.Add("Warning@LoadSkeletonAnimation(" + title + "): Unable to load mesh, is it the right Spine version?"); }
                }
                errorCount++;
                return null;
            }

            // build result with default skin
            animRes = SkeletonAnimation.NewSkeletonAnimationGameObject(skelAsset);
            // The new GameObject uses the skeleton's default skin; a null result is recorded only
            // when no earlier failure was.
            if (animRes == null) {
                if (errorCount < 1) {
                    lock (errors) { errors.Add("Warning@LoadSkeletonAnimation(" + title + "): Unable to generate GameObject."); }
                }
                errorCount++;
                return null;
            }
            // Every skeleton built here is named Mesh, whatever title it was built for.
            animRes.name = "Mesh";

            // done
            return animRes;
        } catch (Exception ex) {
            // Any exception in the steps above becomes an error entry, and the method falls
            // through to return null.
            lock (errors) { errors.Add(ex.GetType().Name + "@LoadSkeletonAnimation(" + title + "): " + ex.Message); }
        }
        return null;
	}

    /// <summary>
    /// Returns defValue when the attribute is absent. A present but non-numeric value throws
    /// FormatException. Parsing uses the invariant culture, so 1.5 means one and a half on every
    /// machine locale, and the double is narrowed to float.
    /// </summary>
    private float parseFloat(XAttribute elem, float defValue =0.0f) {
        float res = defValue;
        if (elem != null) {
            // The whole attribute text must be one number; 1;2 fails here rather than taking the
            // first part.
            res = (float)double.Parse(elem.Value, CultureInfo.InvariantCulture);
        }
        return res;
    }
    /// <summary>
    /// Element form of the same rule: an absent element gives defValue, and the element's text must
    /// be a single invariant-culture number.
    /// </summary>
    private float parseFloat(XElement elem, float defValue = 0.0f) {
        float res = defValue;
        if (elem != null) {
            res = (float)double.Parse(elem.Value, CultureInfo.InvariantCulture);
        }
        return res;
    }

    /// <summary>
    /// Reads up to three semicolon-separated numbers into x, y and z; components not given keep
    /// defValue. For example 2;3 with defValue 1 gives (2, 3, 1), and an absent or empty attribute
    /// gives (1, 1, 1).
    /// </summary>
    private Vector3 parseVector(XAttribute elem, float defValue = 0.0f) {
        Vector3 res = new Vector3(defValue, defValue, defValue);
        if (elem == null) return res;
        string val = elem.Value;
        if (val.Length < 1) return res;
        // Parts after the third are ignored, and an empty part, as in the middle of 1;;2, throws
        // FormatException.
        string[] values = val.Split(';');
        // The first part is always parsed, so a value of just ; throws instead of returning the
        // default.
        res.x = (float)double.Parse(values[0], CultureInfo.InvariantCulture);
        if (values.Length > 1) {
            res.y = (float)double.Parse(values[1], CultureInfo.InvariantCulture);
        }
        if (values.Length > 2) {
            res.z = (float)double.Parse(values[2], CultureInfo.InvariantCulture);
        }
        return res;
    }
    /// <summary>
    /// Element form of parseVector; XElement.Value joins all text inside the element, so the
    /// numbers must be its only content.
    /// </summary>
    private Vector3 parseVector(XElement elem, float defValue = 0.0f) {
        Vector3 res = new Vector3(defValue, defValue, defValue);
        if (elem == null) return res;
        string val = elem.Value;
        if (val.Length < 1) return res;
        string[] values = val.Split(';');
        res.x = (float)double.Parse(values[0], CultureInfo.InvariantCulture);
        if (values.Length > 1) {
            res.y = (float)double.Parse(values[1], CultureInfo.InvariantCulture);
        }
        if (values.Length > 2) {
            res.z = (float)double.Parse(values[2], CultureInfo.InvariantCulture);
        }
        return res;
    }

    /// <summary>
    /// Turns a (min, max) pair into either a constant curve or a random-between-two-constants
    /// curve. A y of zero means a single constant: 3 gives constant 3, 1;4 gives a random value
    /// from 1 to 4, and 2;0 also gives constant 2.
    /// </summary>
    private ParticleSystem.MinMaxCurve parseCurve(Vector2 vector) {
        ParticleSystem.MinMaxCurve res;
        // Exact comparison with zero is reliable here because a missing component is set to 0.0
        // exactly by parseVector.
        if (vector.y == 0) {
            res = new ParticleSystem.MinMaxCurve(vector.x);
        } else {
            res = new ParticleSystem.MinMaxCurve(vector.x, vector.y);
        }
        return res;
    }

    /// <summary>
    /// Instantiates the particle prefab named by the tag's type attribute under parent and applies
    /// whichever optional settings the tag carries; attributes it lacks leave the prefab's own
    /// values. Returns the ParticleSystem, or null when tag is null or anything throws, the
    /// exception being recorded with bd's title.
    /// </summary>
    private async Task<ParticleSystem> LoadParticleSystem(XElement tag, BouDetails bd, Transform parent, bool active =true) {
        try {
            if (tag != null) {
                XAttribute psType = tag.Attribute("type");
                // A missing type attribute or a type not among the prefab keys throws here and
                // ends in the catch below.
                GameObject psGame = (GameObject)Instantiate(prefabs[psType.Value], parent);
                // Callers that want the effect dormant pass active false; the default is active.
                psGame.SetActive(active);
                psGame.name = "Effect";

                XAttribute attr = tag.Attribute("position");
                if (attr != null) {
                    // Sets world position, not local, after the object has been parented.
                    psGame.transform.position = parseVector(attr);
                }

                attr = tag.Attribute("scale");
                if (attr != null) {
                    // Scale components not given default to 1, so 2 gives (2, 1, 1).
                    psGame.transform.localScale = parseVector(attr, 1.0f);
                }

                ParticleSystem ps = psGame.GetComponent<ParticleSystem>();
                if (ps != null) {
                    // MainModule is a struct view onto the system; setting its properties writes
                    // straight through to the particle system, so it is not assigned back.
                    var main = ps.main;
                    // Forced on here; attack effect callers turn it off again after this method
                    // returns.
                    main.playOnAwake = true;
                    attr = tag.Attribute("lifetime");
                    if (attr != null) {
                        // Lifetime takes a single number; a pair like 1;2 throws FormatException.
                        main.startLifetime = parseFloat(attr, 1.0f);
                    }

                    attr = tag.Attribute("speed");
                    if (attr != null) {
                        // speed accepts one value for a constant or min;max for a random range,
                        // through parseCurve.
                        main.startSpeed = parseCurve(parseVector(attr));
                    }

                    attr = tag.Attribute("size");
                    if (attr != null) {
                        // Converting the Vector3 to Vector2 drops z, so only the first two numbers
                        // count.
                        Vector2 size = parseVector(attr);
                        main.startSize = parseCurve(size);
                    }
                    attr = tag.Attribute("sizeLimit");
                    if (attr != null) {
                        Vector2 size = parseVector(attr);
                        ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                        psr.minParticleSize = size.x;
                        // A single number sets both limits equal, so 0.1 gives min and max 0.1,
                        // while 0.1;0.5 gives 0.1 and 0.5. The renderer treats these as fractions
                        // of the viewport.
                        psr.maxParticleSize = size.y > 0 ? size.y : size.x;
                    }

                    attr = tag.Attribute("rotation");
                    if (attr != null) {
                        // Unity's scripting API takes startRotation in radians, so the numbers
                        // here are radians.
                        main.startRotation = parseCurve(parseVector(attr));
                    }

                    attr = tag.Attribute("gravity");
                    if (attr != null) {
                        // Gravity takes a constant or a min;max pair like the other curves.
                        main.gravityModifier = parseCurve(parseVector(attr));
                    }

                    // AlwaysSimulate keeps the particles simulating while the effect is off
                    // screen.
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

                    attr = tag.Attribute("rateOverTime");
                    if (attr != null) {
                        // EmissionModule is another write-through struct view, so the rate takes
                        // effect without assigning the module back.
                        var em = ps.emission;
                        em.rateOverTime = parseCurve(parseVector(attr));
                    }

                    attr = tag.Attribute("rateOverDistance");
                    if (attr != null) {
                        var em = ps.emission;
                        em.rateOverDistance = parseCurve(parseVector(attr));
                    }

                    Renderer psRenderer = ps.GetComponent<Renderer>();
                    // Reading .material gives this renderer its own material instance, which a
                    // material element or texture below may still replace.
                    Material psMaterial = psRenderer.material;

                    XElement element = tag.Element("material");
                    if (element != null) {
                        // An unknown material name throws KeyNotFoundException and the whole
                        // effect ends in the catch.
                        psMaterial = materials[element.Value];
                        // The name is set on the dictionary's Material object itself, and so is
                        // the texture further down.
                        psMaterial.name = bd.title + "Material";
                        psRenderer.material = psMaterial;
                    }

                    element = tag.Element("shape");
                    if (element != null) {
                        var shape = ps.shape;
                        // Each shape part is an optional child element: a missing one gives zero
                        // for position and rotation and one for scale.
                        shape.position = parseVector(element.Element("position"));
                        shape.rotation = parseVector(element.Element("rotation"));
                        shape.scale = parseVector(element.Element("scale"), 1.0f);
                    }

                    XElement texture = tag.Element("texture");
                    if (texture != null) {
                        // Texture paths are relative to the entry's folder.
                        string texName = Path.Combine(bd.path, texture.Value);
                        // A failed fetch returns null, and the name assignment on the next line
                        // then throws, so the effect ends in the catch.
                        Texture tex = await FetchTexture(texName);
                        tex.name = Path.GetFileNameWithoutExtension(texName);
                        XAttribute texOptionAttr = texture.Attribute("shader");
                        // The shader attribute is consulted only when no material has been found
                        // so far; it then picks a key in materials, Unlit/Transparent when absent.
                        if (psMaterial == null) {
                            psMaterial = texOptionAttr == null ? 
                                materials["Unlit/Transparent"] : materials[texOptionAttr.Value];
                            psMaterial.name = bd.title + "Material";
                        }
                        // The texture goes onto whichever material was chosen, which may be the
                        // shared dictionary object.
                        psMaterial.mainTexture = tex;
                        if (psRenderer == null) psRenderer = ps.GetComponent<Renderer>();
                        psRenderer.material = psMaterial;

                        // count takes x;y tile counts for the texture sheet; fractions are
                        // floored, so 4.7;2 gives 4 by 2 tiles.
                        texOptionAttr = texture.Attribute("count");
                        if (texOptionAttr != null) {
                            Vector3 count = parseVector(texOptionAttr);
                            var tsm = ps.textureSheetAnimation;
                            tsm.enabled = true;
                            // SingleRow with the Custom row mode makes the animation use one row
                            // of the sheet rather than the whole grid.
                            tsm.animation = ParticleSystemAnimationType.SingleRow;
                            tsm.rowMode = ParticleSystemAnimationRowMode.Custom;
                            tsm.numTilesX = Mathf.FloorToInt(count.x);
                            tsm.numTilesY = Mathf.FloorToInt(count.y);
                            // Frame over time is pinned at 0, so a particle does not step through
                            // frames during its life.
                            ParticleSystem.MinMaxCurve curve = tsm.frameOverTime;
                            curve.mode = ParticleSystemCurveMode.Constant;
                            curve.constant = 0.0f;
                            tsm.frameOverTime = curve;
                            // The start frame is random between 0 and the column count, so each
                            // particle shows one tile picked at birth and keeps it.
                            ParticleSystem.MinMaxCurve startCurve = tsm.startFrame;
                            startCurve.mode = ParticleSystemCurveMode.TwoConstants;
                            startCurve.constantMin = 0.0f;
                            startCurve.constantMax = Mathf.FloorToInt(count.x);
                            tsm.startFrame = startCurve;
                        }
                    }
                }
                // Returned even when the prefab has no ParticleSystem component, in which case the
                // result is null with no error recorded.
                return ps;
            }
        } catch (Exception ex) {
            // Exceptions from the prefab, attribute parsing or texture steps all end here with the
            // entry's title.
            lock (errors) { errors.Add(ex.GetType().Name + "@LoadParticleSystem(" + bd.title + "): " + ex.Message); }
        }
        return null;
    }

    /// <summary>
    /// Adds a Scenario component with the entry's title, image and version and sizes track to one
    /// slot per group element; no layers or music are loaded.
    /// </summary>
    private async Task<GameObject> LoadScenarioImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Scenario res = template.AddComponent<BelviRen.Scenario>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        // Setting tag on a component sets its GameObject's tag, and Unity throws for a tag not
        // defined in the project, so Bou must exist in the tag list.
        res.tag = "Bou";

        List<XElement> collectionGroup = new List<XElement>(CatalogManager.get(bd.id, "group"));
        // One empty track slot per group element, in document order.
        res.track = new AudioClip[collectionGroup.Count];

        return template;
    }

    /// <summary>
    /// Builds group and layer children and loads music into the Scenario component already on the
    /// template for id. The template is first taken from assets and then replaced by any
    /// GameObject, active, inactive or asset, whose name equals the entry's title; with several
    /// matches the last one enumerated wins.
    /// </summary>
    public async Task LoadScenarioData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, which is how the
        // inactive templates are found.
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }

        // Group elements are read in document order; their index i links each group to its track
        // slot.
        List<XElement> collectionGroup = new List<XElement>(CatalogManager.get(bdCur.id, "group"));
        // The track array is recreated, so music loaded by an earlier call is dropped; its length
        // equals the number of group elements.
        templatw.GetComponent<BelviRen.Scenario>().track = new AudioClip[collectionGroup.Count];
        
        //Load layers
        int i =0;
        if(collectionGroup != null && collectionGroup.Count >0){
            foreach(XElement group in collectionGroup){
                XAttribute alt = null;
                if(group.HasAttributes) alt = group.Attribute("state");
                // Each group becomes a child named after its state attribute, or a when it has
                // none; UnloadScenarioData destroys children by the same names.
                GameObject go = (alt == null) ? new GameObject("a"): new GameObject(""+alt.Value);
                go.transform.parent = templatw.transform;
                // Group objects are created active under the template and tagged Bou.
                go.tag = "Bou";

                List<XElement> collectionLayer = new List<XElement>(CatalogManager.get(group, "layer"));
                if(collectionLayer != null && collectionLayer.Count > 0){
                    foreach(XElement layer in collectionLayer){
                        // Layer objects are named after their image file without extension.
                        GameObject goLayer = new GameObject(System.IO.Path.GetFileNameWithoutExtension(layer.Value));
                        goLayer.transform.parent = go.transform;
                        SpriteRenderer lasr = goLayer.AddComponent<SpriteRenderer>();
                        // A null pivot means the bottom-left corner, which matches placing the
                        // layer at the camera view's bottom-left below.
                        lasr.sprite = await FetchSprite(Path.Combine(bdCur.path, layer.Value), null);

                        Camera _cam = Camera.main;
                        // The view size comes from Camera.main at load time, so a main camera must
                        // exist and be orthographic for the fit to make sense.
                        float height = _cam.orthographicSize * 2;
                        float width = height * _cam.aspect;

                        float sprHeigh = lasr.sprite.bounds.size.y;
                        float sprWidth = lasr.sprite.bounds.size.x;
                        // The scale fits the whole sprite inside the view, the smaller ratio
                        // winning. For example, a view of 10 by 5 (size 2.5, aspect 2) and a
                        // sprite of 20 by 8 units give min(0.5, 0.625) = 0.5. A failed FetchSprite
                        // leaves sprite null, and the bounds read throws.
                        float _scale = Mathf.Min((width / sprWidth), (height / sprHeigh));

                        lasr.transform.localScale = new Vector3(_scale, _scale, 1f);
                        // World position is the view's bottom-left corner with z 0, taken from the
                        // two-argument Vector3.
                        lasr.transform.SetPositionAndRotation(new Vector3(_cam.transform.position.x - width / 2f, _cam.transform.position.y - height / 2f),
                            Quaternion.identity);

                        if(layer.HasAttributes){
                            XAttribute attr = layer.Attribute("order");
                            // order becomes the sprite sorting order and must be an integer in
                            // invariant format; otherwise FormatException.
                            if(attr != null) lasr.sortingOrder = int.Parse(attr.Value, CultureInfo.InvariantCulture);
                            attr = layer.Attribute("tag");
                            // The tag must exist in the project's tag list, or Unity throws.
                            if(attr != null) lasr.tag = attr.Value;
                        }
                    }
                }

                XElement element = group.Element("music");
                if(element != null) {
                    AudioClip track = await FetchAudio(Path.Combine(bdCur.path, element.Value));
                    // A track slot stays null when the group has no music element or the fetch
                    // fails.
                    if(track != null) templatw.GetComponent<BelviRen.Scenario>().track[i] = track;
                }

                i++;
            }
        }
    }

    /// <summary>
    /// Destroys the group children whose names match the groups' "state" attributes ("a" for a
    /// group without one, as LoadScenarioData names it) and clears every track slot. The array
    /// keeps its length. Destroy takes effect at the end of the frame.
    /// </summary>
    public void UnloadScenarioData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        GameObject aux = null;
        // aux is the cached template for this id; its name, not the catalog title, is then matched
        // against every loaded GameObject.
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                aux = entry.Value;
            }
        }
        // The last object enumerated with that name becomes the target; a missing id leaves aux
        // null and this comparison throws.
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == aux.name){
                Debug.Log(go.name);
                templatw = go;
            }
        }

        List<XElement> collectionGroup = new List<XElement>(CatalogManager.get(bdCur.id, "group"));
        templatw.GetComponent<BelviRen.Scenario>().track = new AudioClip[collectionGroup.Count];
        
        //Load layers
        int i =0;
        if(collectionGroup != null && collectionGroup.Count >0){
            foreach(XElement group in collectionGroup){
                XAttribute alt = null;
                if(group.HasAttributes) alt = group.Attribute("state");
                // Every direct child whose name matches goes, including several with the same
                // name; grandchildren go with their parent.
                foreach(Transform go in templatw.transform){
                    if(go.gameObject.name == (alt == null ? "a" : alt.Value)){
                        Destroy(go.gameObject);
                    }
                }
                // Index i follows the group order, matching the slots that LoadScenarioData
                // filled.
                templatw.GetComponent<BelviRen.Scenario>().track[i] =null;
                i++;
            }
        }
    }

    /// <summary>
    /// Builds a full Scenario on a new template in one pass: the component, one child per group
    /// holding its sprite layers, and one track slot per group.
    /// </summary>
    private async Task<GameObject> LoadScenario(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Scenario newScenario = template.AddComponent<BelviRen.Scenario>();
        newScenario.title = bd.title;
        newScenario.sprite = image;
        newScenario.version = bd.version;
        newScenario.tag = "Bou";

        List<XElement> collectionGroup = new List<XElement>(CatalogManager.get(bd.id, "group"));
        // One track slot per group element, filled below where music loads.
        newScenario.track = new AudioClip[collectionGroup.Count];

        //Load layers
        int i =0;
        if(collectionGroup != null && collectionGroup.Count >0){
            foreach(XElement group in collectionGroup){
                XAttribute alt = null;
                if(group.HasAttributes) alt = group.Attribute("state");
                // Groups without a state attribute are named c here, and otherwise after the
                // attribute's text.
                GameObject go = (alt == null) ? new GameObject("c"): new GameObject(""+alt.Value);
                go.transform.parent = template.transform;
                go.tag = "Bou";

                List<XElement> collectionLayer = new List<XElement>(CatalogManager.get(group, "layer"));
                if(collectionLayer != null && collectionLayer.Count > 0){
                    foreach(XElement layer in collectionLayer){
                        GameObject goLayer = new GameObject(System.IO.Path.GetFileNameWithoutExtension(layer.Value));
                        goLayer.transform.parent = go.transform;
                        SpriteRenderer lasr = goLayer.AddComponent<SpriteRenderer>();
                        lasr.sprite = await FetchSprite(Path.Combine(bd.path, layer.Value), null);

                        // Layer placement and fit use Camera.main at build time, with the same
                        // rules and numbers as LoadScenarioData.
                        Camera _cam = Camera.main;
                        float height = _cam.orthographicSize * 2;
                        float width = height * _cam.aspect;

                        float sprHeigh = lasr.sprite.bounds.size.y;
                        float sprWidth = lasr.sprite.bounds.size.x;
                        float _scale = Mathf.Min((width / sprWidth), (height / sprHeigh));

                        lasr.transform.localScale = new Vector3(_scale, _scale, 1f);
                        lasr.transform.SetPositionAndRotation(new Vector3(_cam.transform.position.x - width / 2f, _cam.transform.position.y - height / 2f),
                            Quaternion.identity);

                        if(layer.HasAttributes){
                            XAttribute attr = layer.Attribute("order");
                            if(attr != null) lasr.sortingOrder = int.Parse(attr.Value, CultureInfo.InvariantCulture);
                            attr = layer.Attribute("tag");
                            if(attr != null) lasr.tag = attr.Value;
                        }
                    }
                }

                XElement element = group.Element("music");
                if(element != null) {
                    AudioClip track = await FetchAudio(Path.Combine(bd.path, element.Value));
                    // The slot index i is the group's position among all group elements, so a
                    // group without music leaves a null gap.
                    if(track != null) newScenario.track[i] = track;
                }

                i++;
            }
        }
        return template;
    }

    /// <summary>
    /// Adds a Mood, or its Flood subclass when the first mood element's type is FLOOD, to parent
    /// and fills it; does nothing when the entry has no mood element. Sprite, layer, position and
    /// scale children share one child object named Mood, created by whichever needs it first. The
    /// first warning is always written; later layer, position and scale warnings are skipped once
    /// errorCount is non-zero. Exceptions are recorded, not thrown.
    /// </summary>
    private async Task LoadMood(BouDetails bd, GameObject parent, int stateId =0, ParticleSystem ps =null) {
        try {
            int errorCount = 0;
            // Only the first mood element of the entry is read.
            XElement moodElem = CatalogManager.getFirst(bd.id, "mood");
            if (moodElem != null) {
                BelviRen.Mood newMood = null;
                GameObject moodGO = null;

                XAttribute moodType = moodElem.Attribute("type");
                
                if (moodType == null) {
                    // Without a type attribute a plain Mood is added.
                    newMood = parent.AddComponent<BelviRen.Mood>();
                } else if (moodType.Value.ToUpperInvariant() == "FLOOD") {
                    newMood = parent.AddComponent<BelviRen.Flood>();
                }

                // Any type other than FLOOD leaves newMood null, so this assignment throws and the
                // catch records the exception.
                XAttribute attr = moodElem.Attribute("id");
                // An id attribute overrides the stateId the caller passed, which is 0 for weather.
                newMood.mood = (attr == null) ? stateId : int.Parse(attr.Value, CultureInfo.InvariantCulture);

                XElement moodSub = moodElem.Element("animation");
                // The animation name defaults to idle.
                newMood.animation = (moodSub == null) ? "idle" : moodSub.Value;

                moodSub = moodElem.Element("delay");
                // delay reads min;max: 2;5 gives 2 and 5, 3 gives 3 and 3, and a missing element
                // gives 0 and 0.
                Vector2 vDelay = parseVector(moodSub);
                newMood.minDelay = (vDelay.x > 0) ? vDelay.x : 0;
                // A non-positive maximum falls back to the minimum's raw value, so -1 gives min 0
                // and max -1.
                newMood.maxDelay =(vDelay.y > 0) ? vDelay.y : vDelay.x;

                moodSub = moodElem.Element("interval");
                Vector2 vInterval = parseVector(moodSub);
                newMood.minInterval = (vInterval.x > 0) ? vInterval.x : 0;
                newMood.maxInterval = (vInterval.y > 0) ? vInterval.y : vInterval.x;

                moodSub = moodElem.Element("sprite");
                if (moodSub != null) {
                    if (moodType != null) {
                        // A sprite in a typed mood is still loaded; only the warning is added.
                        lock (errors) { errors.Add("Warning@LoadMood(" + bd.title + "): Found a Sprite in a special Mood"); }
                        errorCount++;
                    }
                    // The Mood child is created on first need and parented to parent.
                    if (moodGO==null) {
                        moodGO = new GameObject("Mood");
                        moodGO.transform.parent = parent.transform;
                    }
                    // The mood sprite is centred, then placed at the world origin and scaled to
                    // fit the camera view.
                    Sprite sprite = await FetchSprite(Path.Combine(bd.path, moodSub.Value), Center);
                    if (sprite != null) {
                        SpriteRenderer sr = moodGO.AddComponent<SpriteRenderer>();
                        sr.sprite = sprite;
                        // The sprite starts fully transparent.
                        sr.color = new Color(1f, 1f, 1f, 0f);
                        // The sorting layer named Mood has to exist in the project's sorting
                        // layers.
                        sr.sortingLayerName = "Mood";
                        newMood.sprite = sr;

                        Camera cam = Camera.main;
                        float height = cam.orthographicSize * 2;
                        float width = height * cam.aspect;
                        float sprHeigh = sprite.bounds.size.y;
                        float sprWidth = sprite.bounds.size.x;
                        // Same fit rule as the scenario layers: the smaller of view width over
                        // sprite width and view height over sprite height.
                        float scale = Mathf.Min((width / sprWidth), (height / sprHeigh));
                        sr.transform.localScale = new Vector3(scale, scale, 1f);
                        // Centred on the world origin rather than on the camera position.
                        sr.transform.SetPositionAndRotation(new Vector3(0f, 0f), Quaternion.identity); 
                    }
                }

                // Layers are read as direct children of the mood element.
                List<XElement> layers = new List<XElement>(moodElem.Elements("layer"));
                if (layers.Count > 0) {
                    if (moodType == null) {
                        if (errorCount < 1) {
                            lock (errors) { errors.Add("Warning@LoadMood(" + bd.title + "): Found Layers in a regular Mood"); }
                        }
                        errorCount++;
                    }
                    // Layers share the same Mood child as the sprite.
                    if (moodGO == null) {
                        moodGO = new GameObject("Mood");
                        moodGO.transform.parent = parent.transform;
                    }
                    for (int i = 0; i < layers.Count; i++) {
                        XElement layer = layers[i];

                        // Only FLOOD moods use the layers; moodType.Value is read here, so an
                        // untyped mood with layers throws and ends in the catch.
                        if (moodType.Value.ToUpperInvariant() == "FLOOD") {
                            // The emitter and wait range are set again on every layer pass with
                            // the same values; only meshes and states differ per layer.
                            BelviRen.Flood flood = newMood.GetComponent<BelviRen.Flood>();
                            flood.emitter = ps;
                            // interval is read here as an attribute of the mood element, unlike
                            // the interval child element read above.
                            attr = moodElem.Attribute("interval");
                            Vector2 interval = parseVector(attr);
                            flood.minWait = (interval.x > 0) ? interval.x : 0.0f;
                            flood.maxWait = (interval.y > 0) ? interval.y : interval.x;

                            List<XElement> meshes = new List<XElement>(layer.Elements("mesh"));
                            foreach (XElement mesh in meshes) {
                                if (CatalogManager.isInternal) {
                                    // The internal prefab path joins internalCatalog, the entry
                                    // path, the mesh text and the entry title with slashes.
                                    GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bd.path 
                                        + "/" + mesh.Value + "/" + bd.title, typeof(GameObject)) as GameObject;
                                    if (meshPrefab != null) {
                                        GameObject go = Instantiate(meshPrefab);
                                        // World placement is set before parenting, and reparenting
                                        // keeps the world pose.
                                        go.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                                            Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                                        go.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                                        go.transform.parent = moodGO.transform;
                                        // GetComponent returns null when the prefab has no
                                        // SkeletonAnimation, and that null is still added to skan.
                                        flood.skan.Add(go.GetComponent<SkeletonAnimation>());
                                    }
                                } else {
                                    // The mesh text is both the skeleton's title and the folder
                                    // name under the entry path.
                                    SkeletonAnimation go = await LoadSkeletonAnimation(mesh.Value, Path.Combine(bd.path, mesh.Value));
                                    if (go != null) {
                                        go.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                                            Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                                        go.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                                        go.transform.parent = moodGO.transform;
                                        // A skeleton that failed to load is skipped without its
                                        // own warning here; LoadSkeletonAnimation already recorded
                                        // why.
                                        flood.skan.Add(go);
                                    }
                                }
                            }

                            // Each state element's text is collected in order for this layer.
                            List<XElement> states = new List<XElement>(layer.Elements("state"));
                            if (states.Count > 0) {
                                List<string> data = new List<string>();
                                foreach (XElement state in states) {
                                    data.Add(state.Value);
                                }
                                // States are keyed by i, the layer's position among the mood's
                                // layer elements.
                                flood.AddStates(i, data);
                            }
                        }
                    }
                }

                // pos elements are direct children of the mood element.
                List<XElement> positions = new List<XElement>(moodElem.Elements("pos"));
                if (positions.Count > 0) {
                    if (moodType == null) {
                        if (errorCount < 1) {
                            lock (errors) { errors.Add("Warning@LoadMood(" + bd.title + "): Found Positions in a regular Mood"); }
                        }
                        errorCount++;
                    }
                    if (moodGO == null) {
                        moodGO = new GameObject("Mood");
                        moodGO.transform.parent = parent.transform;
                    }
                    for (int i = 0; i < positions.Count; i++) {
                        XElement position = positions[i];
                        // Each pos overwrites the Mood child's world position, so only the last
                        // one takes effect.
                        moodGO.transform.SetPositionAndRotation(parseVector(position), Quaternion.identity);
                    }
                }

                List<XElement> scales = new List<XElement>(moodElem.Elements("scale"));
                if (scales.Count > 0) {
                    if (moodType == null) {
                        if (errorCount < 1) {
                            lock (errors) { errors.Add("Warning@LoadMood(" + bd.title + "): Found Scale in a regular Mood"); }
                        }
                        errorCount++;
                    }
                    if (moodGO == null) {
                        moodGO = new GameObject("Mood");
                        moodGO.transform.parent = parent.transform;
                    }
                    for (int i = 0; i < scales.Count; i++) {
                        XElement scale = scales[i];
                        // Each scale overwrites the previous, so only the last one takes effect;
                        // components not given default to 1.
                        moodGO.transform.localScale = parseVector(scale, 1f);
                    }
                }
            }
        } catch (Exception ex) {
            // Exceptions from any step above end here with the entry's title.
            lock (errors) { errors.Add(ex.GetType().Name + "@LoadMood(" + bd.title + "): " + ex.Message); }
        }
    }

    /// <summary>
    /// Adds a State component with a single empty track slot; value, music and mood are not read
    /// here.
    /// </summary>
    private async Task<GameObject> LoadStateImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.State res = template.AddComponent<BelviRen.State>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";
        // One slot, read by LoadStateData's check before it loads music.
        res.track = new AudioClip[1];
        return template;
    }

    /// <summary>
    /// Fills the State component already on the template for id: parses the state value, loads
    /// music only into an empty track slot, and calls LoadMood only when no Mood is attached yet,
    /// so repeated calls do not stack Mood components.
    /// </summary>
    public async Task LoadStateData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
         foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }
        // The template must carry a State component; otherwise newState is null and the reads
        // below throw.
        BelviRen.State newState = templatw.GetComponent<BelviRen.State>();
        int stateId = 0;

        XElement element = CatalogManager.getFirst(bdCur.id, "state");
        if (element == null) {
            lock (errors) { errors.Add("Warning@LoadState(" + bdCur.title + "): No state specified!"); }
        } else {
            // state must be an integer in invariant format, or FormatException is thrown out of
            // this method.
            stateId = int.Parse(element.Value, CultureInfo.InvariantCulture);
            newState.value = stateId;
        }

        // track must already exist with at least one slot, as LoadStateImage and LoadState make
        // it.
        if(newState.track[0] ==null){
            element = CatalogManager.getFirst(bdCur.id, "music");
            if (element != null) {
                AudioClip track = await FetchAudio(Path.Combine(bdCur.path, element.Value));
                if (track != null) Debug.Log(track.name);
                if (track != null) newState.track[0] = track;
            }
        }
        // The parsed state value goes to LoadMood as its default mood id.
        if(templatw.GetComponent<BelviRen.Mood>() == null){
            await LoadMood(bdCur, templatw, stateId);
        }
    }

    /// <summary>
    /// Adds a State component to a new template and fills value, music and mood in one pass. A
    /// missing state element records a warning, leaves value unset and passes 0 to LoadMood.
    /// </summary>
    private async Task<GameObject> LoadState(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.State newState = template.AddComponent<BelviRen.State>();
        newState.title = bd.title;
        newState.sprite = image;
        newState.version = bd.version;
        newState.tag = "Bou";
        newState.track = new AudioClip[1];
        int stateId = 0;

        // Only the first state element is read.
        XElement element = CatalogManager.getFirst(bd.id, "state");
        if (element == null) {
            lock (errors) { errors.Add("Warning@LoadState(" + bd.title + "): No state specified!"); }
        } else {
            stateId = int.Parse(element.Value, CultureInfo.InvariantCulture);
            newState.value = stateId;
        }

        // The music path is relative to the entry's folder; a failed fetch leaves the slot null.
        element = CatalogManager.getFirst(bd.id, "music");
        if (element != null) {
            AudioClip track = await FetchAudio(Path.Combine(bd.path, element.Value));
            if (track != null) newState.track[0] = track;
        }
        // The mood is attached to the template object itself.
        await LoadMood(bd, template, stateId);
        return template;
    }

    /// <summary>
    /// Turns each act element with a name attribute into one EntityAction per semicolon-separated
    /// name, all sharing the act's sprite, sound, volume and interval. For example name walk;run
    /// with no animation element yields two actions animated as walk and run; an animation element
    /// would give both its text instead. Acts without a name are skipped.
    /// </summary>
    private async Task<List<BelviRen.Entity.EntityAction>> LoadEntityAnimations(BouDetails bd) {
        List<XElement> acts = new List<XElement>(CatalogManager.get(bd.id, "actions/act"));

        List<BelviRen.Entity.EntityAction> enacs = new List<BelviRen.Entity.EntityAction>();
        int altCount = 0;
        foreach (XElement act in acts) {
            XAttribute acName = act.Attribute("name");
            if (acName != null) {
                // Splitting keeps empty parts, so a trailing semicolon adds an action with an
                // empty name.
                string[] actName = acName.Value.Split(';');

                float volum = 1.0f;
                XAttribute actOpt = act.Attribute("volume");
                // vol and iva are accepted when the long attribute names are missing; the long
                // name wins when both are present.
                if (actOpt == null) actOpt = act.Attribute("vol");
                // Volume defaults to 1; a non-numeric value throws FormatException.
                if (actOpt != null) volum = parseFloat(actOpt);

                float interv = 0.0f;
                actOpt = act.Attribute("interval");
                if (actOpt == null) actOpt = act.Attribute("iva");
                // Interval defaults to 0.
                if (actOpt != null) interv = parseFloat(actOpt);

                string anima = null;
                List<XElement> animaE = new List<XElement>(act.Elements("animation"));
                if (animaE != null && animaE.Count > 0) {
                    // Only the first animation, sprite and sound element of an act is used.
                    anima = animaE[0].Value;
                }

                Sprite sprit = null;
                List<XElement> spritE = new List<XElement>(act.Elements("sprite"));
                if (spritE != null && spritE.Count > 0 && spritE[0].Value.Length > 0) {
                    // Action sprites use the bottom-middle pivot; an empty sprite element loads
                    // nothing.
                    sprit = await FetchSprite(Path.Combine(bd.path, spritE[0].Value), hCenter);
                    altCount++;
                }

                AudioClip sound = null;
                List<XElement> soundE = new List<XElement>(act.Elements("sound"));
                if (soundE != null && soundE.Count > 0 && soundE[0].Value.Length > 0) {
                    // An empty sound element loads nothing and leaves sound null.
                    sound = await FetchAudio(Path.Combine(bd.path, soundE[0].Value));
                }

                foreach (string nm in actName) {
                    BelviRen.Entity.EntityAction enac = new BelviRen.Entity.EntityAction();
                    enac.name = nm;
                    // Without an animation element each action's animation is its own name.
                    enac.animation = (anima == null) ? nm : anima;
                    enac.sprite = sprit;
                    enac.sound = sound;
                    enac.volume = volum;
                    enac.interval = interv;
                    enacs.Add(enac);
                }
                anima = null;
                sprit = null;
            }
        }
        return enacs;
    }

    /// <summary>
    /// Adds a Protagonist, fills its actions from the act elements and calls Setup; no mesh, body
    /// or colliders are built here.
    /// </summary>
    private async Task<GameObject> LoadProtagonistImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Protagonist res = template.AddComponent<BelviRen.Protagonist>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";

        res.actions.AddRange(await LoadEntityAnimations(bd));
        
        // Setup receives the component's own action list.
        res.Setup(res.actions, false, "LoadProtagonistImage");

        // Returns the component's GameObject, which is the template.
        return res.gameObject;
    }

    /// <summary>
    /// Adds the Protagonist's children to a template that already has its component and actions:
    /// puff effects, the mesh, an optional alternative sprite, offsets, a body and colliders. Each
    /// call instantiates new children; UnloadProtagonistData removes them.
    /// </summary>
    public async Task LoadProtagonistData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }
        // The template must already carry a Protagonist component, or the reads below throw.
        BelviRen.Protagonist newProtagonist = templatw.GetComponent<BelviRen.Protagonist>();

        XElement element = CatalogManager.getFirst(bdCur.id, "speed");
        if (element != null) {
            // speed is multiplied by the component's speedMultipiler, so 2 with a multiplier of
            // 0.5 gives 1.
            newProtagonist.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newProtagonist.speedMultipiler;
        }
        
        // Both puff prefabs become children of the template, named with Unity's (Clone) suffix.
        Instantiate(prefabs["PuffIn"], templatw.transform);
        Instantiate(prefabs["PuffOut"], templatw.transform);

        GameObject childGO = null;
        GameObject altGO = null;
        XElement mesh = CatalogManager.getFirst(bdCur.id, "mesh");
        // Without a mesh element an empty Mesh child still exists, so the body and colliders have
        // an object to go on.
        if (mesh == null) {
            childGO = new GameObject("Mesh");
            childGO.transform.parent = templatw.transform;
        } else {
            if (CatalogManager.isInternal) {
                // The internal prefab path joins internalCatalog, the entry path, the mesh text
                // and the entry title with slashes.
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bdCur.path 
                    + "/" + mesh.Value + "/" + bdCur.title, typeof(GameObject)) as GameObject;
                // A missing internal prefab leaves childGO null, which the actions, body and
                // collider steps dereference.
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    // Renamed from the (Clone) name to Mesh.
                    childGO.name = "Mesh";
                    childGO.transform.parent = templatw.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bdCur.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bdCur.title, meshPath);
                
                // A failed skeleton still yields an empty Mesh child, plus a warning.
                if (sa == null) {
                    lock (errors) { errors.Add("Warning@LoadProtagonist(" + bdCur.title + "): Invalid mesh found!"); }
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = templatw.transform;
                } else {
                    // Parented first, then placed in world space from the mesh attributes.
                    sa.transform.parent = templatw.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        }


        element = CatalogManager.getFirst(bdCur.id, "actions");
        if (element != null) {
            // An actions element's position, rotation and scale attributes replace the mesh
            // attributes applied above.
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        // The alternative child is made when any act has a sprite element; it shows the first
        // action's sprite, which is null when the first act has none.
        if (CatalogManager.getFirst(bdCur.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = templatw.transform;
            // actions must not be empty here, or the index throws.
            altGO.AddComponent<SpriteRenderer>().sprite = newProtagonist.actions[0].sprite;
            newProtagonist.alternative = altGO;
        }

        List<XElement> offsets = new List<XElement>(CatalogManager.get(bdCur.id, "offset"));
        foreach (XElement offset in offsets) {
            // An offset with attributes is per item and needs an item attribute, or this throws;
            // its text is the offset vector.
            if (offset.HasAttributes) {
                newProtagonist.Offset.Add(new BelviRen.Entity.ItemOffset() {
                    title = offset.Attribute("item").Value,
                    offset = parseVector(offset)
                });
            } else {
                // A bare offset sets the global offset; the last bare one wins.
                newProtagonist.GlobalOffset = parseVector(offset);
            }
        }

        element = CatalogManager.getFirst(bdCur.id, "scale");
        if (element != null) {
            // The scale element replaces both the mesh and alternative scales, and its missing
            // components default to 0, so 2;2 gives (2, 2, 0).
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        element = CatalogManager.getFirst(bdCur.id, "body");
        if (element != null) {
            // touchAction and touchChance are attributes of the body element; both are optional.
            XAttribute attr = element.Attribute("touchAction");
            if (attr != null) {
                newProtagonist.touchAction = attr.Value;
            }

            attr = element.Attribute("touchChance");
            if (attr != null) {
                // touchChance is parsed as an invariant-culture number.
                newProtagonist.touchChance = parseFloat(attr);
            }

            // The Rigidbody2D goes on the Mesh child, not on the template.
            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            // Vertical position and rotation are frozen, so the body can only slide horizontally.
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            // The body text is the mass: empty keeps Unity's default, zero or below switches to
            // automatic mass, and anything else is the mass itself, so 3 gives mass 3.
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bdCur.id, "collider"));
        foreach (XElement coll in collisionElements) {
            // One BoxCollider2D per collider element, all on the Mesh child.
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            // The presence of a trigger attribute makes the collider a trigger, whatever its
            // value.
            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            // offset and size are child elements; a missing one gives a zero vector.
            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            // A single CollisionListener is added once any collider exists.
            childGO.AddComponent<CollisionListener>();
        }
    }

	/// <summary>
	/// Destroys each direct child of the template whose name differs from the template's, removing
	/// what LoadProtagonistData added; the template and its components stay.
	/// </summary>
	public void UnloadProtagonistData(int id) {
		BouDetails bdCur = new BouDetails();
		bdCur = CatalogManager.list.Find(bd => bd.id == id);
		GameObject aux= null;
		foreach(KeyValuePair<int, GameObject> entry in assets){
			if(entry.Key == bdCur.id){
				aux = entry.Value;
			}
		}
		foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))) {
			// Matches on the cached template's name; a missing id leaves aux null and this
			// comparison throws.
			if (go.name == aux.name) {
				Debug.Log(go.name);
				templatw = go;
			}
		}

		// Destroy is deferred to the end of the frame, so removing children while iterating the
		// transform does not disturb the loop.
		foreach (Transform go in templatw.transform) {
			if (go.gameObject.name != templatw.name) {
				Destroy(go.gameObject);
			}
		}
	}

    /// <summary>
    /// Builds a complete Protagonist template in one pass: the component and its actions first,
    /// then the same children that LoadProtagonistData builds.
    /// </summary>
    private async Task<GameObject> LoadProtagonist(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Protagonist newProtagonist = template.AddComponent<BelviRen.Protagonist>();
        newProtagonist.title = bd.title;
        newProtagonist.sprite = image;
        newProtagonist.version = bd.version;
        newProtagonist.tag = "Bou";

        newProtagonist.actions.AddRange(await LoadEntityAnimations(bd));
        
        // Setup runs before the mesh, alternative and body exist.
        newProtagonist.Setup(newProtagonist.actions, false, "LoadProtagonist");

        XElement element = CatalogManager.getFirst(bd.id, "speed");
        if (element != null) {
            newProtagonist.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newProtagonist.speedMultipiler;
        }
        
        // Puff effects are instantiated under the new template, as in LoadProtagonistData.
        Instantiate(prefabs["PuffIn"], template.transform);
        Instantiate(prefabs["PuffOut"], template.transform);

        GameObject childGO = null;
        GameObject altGO = null;
        // Mesh rules match LoadProtagonistData: an empty Mesh child without a mesh element, a
        // prefab for internal catalogs, and a Spine skeleton otherwise.
        XElement mesh = CatalogManager.getFirst(bd.id, "mesh");
        if (mesh == null) {
            childGO = new GameObject("Mesh");
            childGO.transform.parent = template.transform;
        } else {
            if (CatalogManager.isInternal) {
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bd.path 
                    + "/" + mesh.Value + "/" + bd.title, typeof(GameObject)) as GameObject;
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    childGO.name = "Mesh";
                    childGO.transform.parent = template.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bd.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bd.title, meshPath);
                
                // A failed skeleton is replaced by an empty Mesh child and recorded as an invalid
                // mesh.
                if (sa == null) {
                    lock (errors) { errors.Add("Warning@LoadProtagonist(" + bd.title + "): Invalid mesh found!"); }
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = template.transform;
                } else {
                    sa.transform.parent = template.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        }


        // The actions element's transform attributes override the mesh ones.
        element = CatalogManager.getFirst(bd.id, "actions");
        if (element != null) {
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        if (CatalogManager.getFirst(bd.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = template.transform;
            altGO.AddComponent<SpriteRenderer>().sprite = newProtagonist.actions[0].sprite;
            newProtagonist.alternative = altGO;
        }

        List<XElement> offsets = new List<XElement>(CatalogManager.get(bd.id, "offset"));
        foreach (XElement offset in offsets) {
            if (offset.HasAttributes) {
                newProtagonist.Offset.Add(new BelviRen.Entity.ItemOffset() {
                    title = offset.Attribute("item").Value,
                    offset = parseVector(offset)
                });
            } else {
                newProtagonist.GlobalOffset = parseVector(offset);
            }
        }

        // The scale element overrides both mesh and alternative scale, with missing components 0.
        element = CatalogManager.getFirst(bd.id, "scale");
        if (element != null) {
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        // Body and touch settings follow the same rules as in LoadProtagonistData.
        element = CatalogManager.getFirst(bd.id, "body");
        if (element != null) {
            XAttribute attr = element.Attribute("touchAction");
            if (attr != null) {
                newProtagonist.touchAction = attr.Value;
            }

            attr = element.Attribute("touchChance");
            if (attr != null) {
                newProtagonist.touchChance = parseFloat(attr);
            }

            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        // Colliders go on the Mesh child; each collider element adds another.
        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bd.id, "collider"));
        foreach (XElement coll in collisionElements) {
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            childGO.AddComponent<CollisionListener>();
        }

        // Returns the template, now carrying the Protagonist component.
        return newProtagonist.gameObject;
    }

    /// <summary>
    /// Adds an Animal component with title, image, version and tag only.
    /// </summary>
    private async Task<GameObject> LoadAnimalImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Animal res = template.AddComponent<BelviRen.Animal>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";
        return template;
    }

    /// <summary>
    /// Builds the Animal's children like LoadProtagonistData, but also builds the action list here
    /// and reads an attack element; it has no offset or touch handling and records no warning when
    /// the skeleton fails.
    /// </summary>
    public async Task LoadAnimalData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }
        BelviRen.Animal newAnimal = templatw.GetComponent<BelviRen.Animal>();
        
        XElement element = CatalogManager.getFirst(bdCur.id, "speed");
        if (element != null) {
            newAnimal.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newAnimal.speedMultipiler;
        }

        Instantiate(prefabs["PuffIn"], templatw.transform);
        Instantiate(prefabs["PuffOut"], templatw.transform);

        List<XElement> acts = new List<XElement>(CatalogManager.get(bdCur.id, "actions/act"));

        // enacs is the component's own list, so actions are appended to whatever it holds, and a
        // second call adds each action again.
        List<BelviRen.Entity.EntityAction> enacs = newAnimal.actions;
        int altCount = 0;
        foreach (XElement act in acts) {
            XAttribute acName = act.Attribute("name");
            if (acName != null) {
                string[] actName = acName.Value.Split(';');

                float volum = 1.0f;
                XAttribute actOpt = act.Attribute("volume");
                if (actOpt == null) actOpt = act.Attribute("vol");
                if (actOpt != null) volum = parseFloat(actOpt);

                float interv = 0.0f;
                actOpt = act.Attribute("interval");
                if (actOpt == null) actOpt = act.Attribute("iva");
                if (actOpt != null) interv = parseFloat(actOpt);

                string anima = null;
                List<XElement> animaE = new List<XElement>(act.Elements("animation"));
                if (animaE != null && animaE.Count > 0) {
                    anima = animaE[0].Value;
                }

                Sprite sprit = null;
                List<XElement> spritE = new List<XElement>(act.Elements("sprite"));
                if (spritE != null && spritE.Count > 0 && spritE[0].Value.Length > 0) {
                    sprit = await FetchSprite(Path.Combine(bdCur.path, spritE[0].Value), hCenter);
                    altCount++;
                }

                AudioClip sound = null;
                List<XElement> soundE = new List<XElement>(act.Elements("sound"));
                if (soundE != null && soundE.Count > 0 && soundE[0].Value.Length > 0) {
                    sound = await FetchAudio(Path.Combine(bdCur.path, soundE[0].Value));
                }

                foreach (string nm in actName) {
                    BelviRen.Entity.EntityAction enac = new BelviRen.Entity.EntityAction();
                    enac.name = nm;
                    enac.animation = (anima == null) ? nm : anima;
                    enac.sprite = sprit;
                    enac.sound = sound;
                    enac.volume = volum;
                    enac.interval = interv;
                    // Each name in a semicolon list becomes its own action sharing the act's
                    // media.
                    enacs.Add(enac);
                }
                anima = null;
                sprit = null;
            }
        }
        // Setup runs after the actions are complete but before the mesh exists.
        newAnimal.Setup(newAnimal.actions, false, "LoadAnimalData");

        GameObject childGO = null;
        GameObject altGO = null;
        XElement mesh = CatalogManager.getFirst(bdCur.id, "mesh");
        if (mesh == null) {
            childGO = new GameObject("Mesh");
            childGO.transform.parent = templatw.transform;
        } else {
            if (CatalogManager.isInternal) {
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bdCur.path 
                    + "/" + mesh.Value + "/" + bdCur.title, typeof(GameObject)) as GameObject;
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    childGO.name = "Mesh";
                    childGO.transform.parent = templatw.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bdCur.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bdCur.title, meshPath);
                
                // A failed skeleton silently becomes an empty Mesh child.
                if (sa == null) {
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = templatw.transform;
                } else {
                    sa.transform.parent = templatw.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        }


        element = CatalogManager.getFirst(bdCur.id, "actions");
        if (element != null) {
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        if (CatalogManager.getFirst(bdCur.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = templatw.transform;
            altGO.AddComponent<SpriteRenderer>().sprite = newAnimal.actions[0].sprite;
            newAnimal.alternative = altGO;
        }

        element = CatalogManager.getFirst(bdCur.id, "scale");
        if (element != null) {
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        // Attack settings are optional; distance and duration are child elements.
        element = CatalogManager.getFirst(bdCur.id, "attack");
        if (element != null) {
            XElement distance = element.Element("distance");
            XElement duration = element.Element("duration");
            if (distance != null) {
                // A non-number throws FormatException out of this method, since nothing here
                // catches it.
                newAnimal.attackDistance = (float)double.Parse(distance.Value, CultureInfo.InvariantCulture);
            }
            if (duration != null) {
                newAnimal.attackDuration = (float)double.Parse(duration.Value, CultureInfo.InvariantCulture);
            }

            XElement elem = element.Element("effect");
            if (elem != null) {
                // The effect gets its own AttackEffect child, and LoadParticleSystem places the
                // prefab instance inside it.
                GameObject effGO = new GameObject("AttackEffect");
                effGO.transform.parent = templatw.transform;
                // Loaded active, then adjusted below.
                ParticleSystem eff = await LoadParticleSystem(elem, bdCur, effGO.transform, true);
                
                if (eff != null) {
                    var main = eff.main;
                    // Play-on-awake and looping are turned off after loading, so the effect plays
                    // once when started.
                    main.playOnAwake = false;
                    main.loop = false;
                    newAnimal.effect = eff;
                }
            }
        }

        element = CatalogManager.getFirst(bdCur.id, "body");
        if (element != null) {
            // Same mass rules as the protagonist: empty keeps the default, zero or below means
            // automatic mass.
            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bdCur.id, "collider"));
        foreach (XElement coll in collisionElements) {
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            childGO.AddComponent<CollisionListener>();
        }
    }
    /// <summary>
    /// Same child removal as UnloadProtagonistData, applied to the Animal template.
    /// </summary>
    public void UnloadAnimalData(int id) {
		BouDetails bdCur = new BouDetails();
		bdCur = CatalogManager.list.Find(bd => bd.id == id);
		GameObject aux= null;
		foreach(KeyValuePair<int, GameObject> entry in assets){
			if(entry.Key == bdCur.id){
				aux = entry.Value;
			}
		}
		foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))) {
			if (go.name == aux.name) {
				templatw = go;
			}
		}

		// Every direct child except those named like the template is destroyed at the end of the
		// frame.
		foreach (Transform go in templatw.transform) {
			if (go.gameObject.name != templatw.name) {
				Destroy(go.gameObject);
			}
		}
	}

    /// <summary>
    /// Builds a complete Animal template in one pass: component, speed, puffs, actions, Setup,
    /// mesh, alternative, scale, attack effect, body and colliders.
    /// </summary>
    private async Task<GameObject> LoadAnimal(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Animal newAnimal = template.AddComponent<BelviRen.Animal>();
        newAnimal.title = bd.title;
        newAnimal.sprite = image;
        newAnimal.version = bd.version;
        newAnimal.tag = "Bou";
        
        XElement element = CatalogManager.getFirst(bd.id, "speed");
        if (element != null) {
            newAnimal.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newAnimal.speedMultipiler;
        }

        Instantiate(prefabs["PuffIn"], template.transform);
        Instantiate(prefabs["PuffOut"], template.transform);

        List<XElement> acts = new List<XElement>(CatalogManager.get(bd.id, "actions/act"));

        // Actions are appended to the fresh component's own list.
        List<BelviRen.Entity.EntityAction> enacs = newAnimal.actions;
        int altCount = 0;
        foreach (XElement act in acts) {
            XAttribute acName = act.Attribute("name");
            if (acName != null) {
                string[] actName = acName.Value.Split(';');

                float volum = 1.0f;
                XAttribute actOpt = act.Attribute("volume");
                if (actOpt == null) actOpt = act.Attribute("vol");
                if (actOpt != null) volum = parseFloat(actOpt);

                float interv = 0.0f;
                actOpt = act.Attribute("interval");
                if (actOpt == null) actOpt = act.Attribute("iva");
                if (actOpt != null) interv = parseFloat(actOpt);

                string anima = null;
                List<XElement> animaE = new List<XElement>(act.Elements("animation"));
                if (animaE != null && animaE.Count > 0) {
                    anima = animaE[0].Value;
                }

                Sprite sprit = null;
                List<XElement> spritE = new List<XElement>(act.Elements("sprite"));
                if (spritE != null && spritE.Count > 0 && spritE[0].Value.Length > 0) {
                    sprit = await FetchSprite(Path.Combine(bd.path, spritE[0].Value), hCenter);
                    altCount++;
                }

                AudioClip sound = null;
                List<XElement> soundE = new List<XElement>(act.Elements("sound"));
                if (soundE != null && soundE.Count > 0 && soundE[0].Value.Length > 0) {
                    sound = await FetchAudio(Path.Combine(bd.path, soundE[0].Value));
                }

                foreach (string nm in actName) {
                    BelviRen.Entity.EntityAction enac = new BelviRen.Entity.EntityAction();
                    enac.name = nm;
                    enac.animation = (anima == null) ? nm : anima;
                    enac.sprite = sprit;
                    enac.sound = sound;
                    enac.volume = volum;
                    enac.interval = interv;
                    enacs.Add(enac);
                }
                anima = null;
                sprit = null;
            }
        }
        // Setup runs once the actions are in and before the mesh is built.
        newAnimal.Setup(newAnimal.actions, false, "LoadAnimal");
        
        GameObject childGO = null;
        GameObject altGO = null;
        XElement mesh = CatalogManager.getFirst(bd.id, "mesh");
        if (mesh == null) {
            childGO = new GameObject("Mesh");
            childGO.transform.parent = template.transform;
        } else {
            if (CatalogManager.isInternal) {
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bd.path 
                    + "/" + mesh.Value + "/" + bd.title, typeof(GameObject)) as GameObject;
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    childGO.name = "Mesh";
                    childGO.transform.parent = template.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bd.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bd.title, meshPath);
                
                // A failed skeleton becomes an empty Mesh child without a warning.
                if (sa == null) {
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = template.transform;
                } else {
                    sa.transform.parent = template.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        }


        element = CatalogManager.getFirst(bd.id, "actions");
        if (element != null) {
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        if (CatalogManager.getFirst(bd.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = template.transform;
            altGO.AddComponent<SpriteRenderer>().sprite = newAnimal.actions[0].sprite;
            newAnimal.alternative = altGO;
        }

        element = CatalogManager.getFirst(bd.id, "scale");
        if (element != null) {
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        // attack distance and duration are child elements; the effect is an optional child too.
        element = CatalogManager.getFirst(bd.id, "attack");
        if (element != null) {
            XElement distance = element.Element("distance");
            XElement duration = element.Element("duration");
            if (distance != null) {
                newAnimal.attackDistance = (float)double.Parse(distance.Value, CultureInfo.InvariantCulture);
            }
            if (duration != null) {
                newAnimal.attackDuration = (float)double.Parse(duration.Value, CultureInfo.InvariantCulture);
            }

            XElement elem = element.Element("effect");
            if (elem != null) {
                GameObject effGO = new GameObject("AttackEffect");
                effGO.transform.parent = template.transform;
                // The attack effect goes under its own AttackEffect child and is then made
                // one-shot.
                ParticleSystem eff = await LoadParticleSystem(elem, bd, effGO.transform, true);
                
                if (eff != null) {
                    var main = eff.main;
                    main.playOnAwake = false;
                    main.loop = false;
                    newAnimal.effect = eff;
                }
            }
        }

        element = CatalogManager.getFirst(bd.id, "body");
        if (element != null) {
            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bd.id, "collider"));
        foreach (XElement coll in collisionElements) {
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            childGO.AddComponent<CollisionListener>();
        }

        // Returns the same template that was passed in.
        return template;
    }

    /// <summary>
    /// Adds an Antagonist component with title, image, version and tag only.
    /// </summary>
    private async Task<GameObject> LoadAntagonistImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Antagonist res = template.AddComponent<BelviRen.Antagonist>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";
        return template;
    }

    /// <summary>
    /// Same as LoadAnimalData for an Antagonist, except that the mesh step sits in a try whose
    /// catch turns any exception there into a single No mesh found warning.
    /// </summary>
    public async Task LoadAntagonistData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }

        BelviRen.Antagonist newAntagonist = templatw.GetComponent<BelviRen.Antagonist>();
        
        XElement element = CatalogManager.getFirst(bdCur.id, "speed");
        if (element != null) {
            newAntagonist.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newAntagonist.speedMultipiler;
        }

        Instantiate(prefabs["PuffIn"], templatw.transform);
        Instantiate(prefabs["PuffOut"], templatw.transform);

        List<XElement> acts = new List<XElement>(CatalogManager.get(bdCur.id, "actions/act"));

        List<BelviRen.Entity.EntityAction> enacs = newAntagonist.actions;
        int altCount = 0;
        foreach (XElement act in acts) {
            XAttribute acName = act.Attribute("name");
            if (acName != null) {
                string[] actName = acName.Value.Split(';');

                float volum = 1.0f;
                XAttribute actOpt = act.Attribute("volume");
                if (actOpt == null) actOpt = act.Attribute("vol");
                if (actOpt != null) volum =parseFloat(actOpt);

                float interv = 0.0f;
                actOpt = act.Attribute("interval");
                if (actOpt == null) actOpt = act.Attribute("iva");
                if (actOpt != null) interv = parseFloat(actOpt);

                string anima = null;
                List<XElement> animaE = new List<XElement>(act.Elements("animation"));
                if (animaE != null && animaE.Count > 0) {
                    anima = animaE[0].Value;
                }

                Sprite sprit = null;
                List<XElement> spritE = new List<XElement>(act.Elements("sprite"));
                if (spritE != null && spritE.Count > 0 && spritE[0].Value.Length > 0) {
                    sprit = await FetchSprite(Path.Combine(bdCur.path, spritE[0].Value), hCenter);
                    altCount++;
                }

                AudioClip sound = null;
                List<XElement> soundE = new List<XElement>(act.Elements("sound"));
                if (soundE != null && soundE.Count > 0 && soundE[0].Value.Length > 0) {
                    sound = await FetchAudio(Path.Combine(bdCur.path, soundE[0].Value));
                }

                foreach (string nm in actName) {
                    BelviRen.Entity.EntityAction enac = new BelviRen.Entity.EntityAction();
                    enac.name = nm;
                    enac.animation = (anima == null) ? nm : anima;
                    enac.sprite = sprit;
                    enac.sound = sound;
                    enac.volume = volum;
                    enac.interval = interv;
                    enacs.Add(enac);
                }
                anima = null;
                sprit = null;
            }
        }
        // Setup sees the complete action list.
        newAntagonist.Setup(newAntagonist.actions, false, "LoadAntagonistData");
        
        GameObject childGO = null;
        GameObject altGO = null;
        // Exceptions while loading the mesh, including a missing skeleton folder, are caught so
        // the rest of the build continues.
        try {
            XElement mesh = CatalogManager.getFirst(bdCur.id, "mesh");
            if (mesh == null) {
                childGO = new GameObject("Mesh");
                childGO.transform.parent = templatw.transform;
            } else if (CatalogManager.isInternal) {
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bdCur.path 
                    + "/" + mesh.Value + "/" + bdCur.title, typeof(GameObject)) as GameObject;
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    childGO.name = "Mesh";
                    childGO.transform.parent = templatw.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bdCur.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bdCur.title, meshPath);
                
                if (sa == null) {
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = templatw.transform;
                } else {
                    sa.transform.parent = templatw.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        } catch {
            // Whatever the exception was, only this fixed warning is recorded, and childGO may
            // still be null for the steps below.
            lock (errors) { errors.Add("Warning@LoadAntagonist(" + bdCur.title + "): No mesh found!"); }
        }

        // The actions element's transform attributes override the mesh ones when present.
        element = CatalogManager.getFirst(bdCur.id, "actions");
        if (element != null) {
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        if (CatalogManager.getFirst(bdCur.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = templatw.transform;
            altGO.AddComponent<SpriteRenderer>().sprite = newAntagonist.actions[0].sprite;
            newAntagonist.alternative = altGO;
        }

        element = CatalogManager.getFirst(bdCur.id, "scale");
        if (element != null) {
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        element = CatalogManager.getFirst(bdCur.id, "attack");
        if (element != null) {
            XElement distance = element.Element("distance");
            XElement duration = element.Element("duration");
            if (distance != null) {
                newAntagonist.attackDistance = (float)double.Parse(distance.Value, CultureInfo.InvariantCulture);
            }
            if (duration != null) {
                newAntagonist.attackDuration = (float)double.Parse(duration.Value, CultureInfo.InvariantCulture);
            }

            XElement elem = element.Element("effect");
            if (elem != null) {
                GameObject effGO = new GameObject("AttackEffect");
                effGO.transform.parent = templatw.transform;
                ParticleSystem eff = await LoadParticleSystem(elem, bdCur, effGO.transform, true);
                
                if (eff != null) {
                    var main = eff.main;
                    main.playOnAwake = false;
                    main.loop = false;
                    newAntagonist.effect = eff;
                }
            }
        }

        element = CatalogManager.getFirst(bdCur.id, "body");
        if (element != null) {
            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bdCur.id, "collider"));
        foreach (XElement coll in collisionElements) {
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            childGO.AddComponent<CollisionListener>();
        }
    }

    /// <summary>
    /// Same child removal as UnloadProtagonistData, applied to the Antagonist template.
    /// </summary>
    public void UnloadAntagonistData(int id) {
		BouDetails bdCur = new BouDetails();
		bdCur = CatalogManager.list.Find(bd => bd.id == id);
		GameObject aux= null;
		foreach(KeyValuePair<int, GameObject> entry in assets){
			if(entry.Key == bdCur.id){
				aux = entry.Value;
			}
		}
		foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))) {
			if (go.name == aux.name) {
				templatw = go;
			}
		}

		foreach (Transform go in templatw.transform) {
			if (go.gameObject.name != templatw.name) {
				Destroy(go.gameObject);
			}
		}
	}

    /// <summary>
    /// Builds a complete Antagonist template in one pass, with the mesh step guarded as in
    /// LoadAntagonistData.
    /// </summary>
    private async Task<GameObject> LoadAntagonist(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Antagonist newAntagonist = template.AddComponent<BelviRen.Antagonist>();
        newAntagonist.title = bd.title;
        newAntagonist.sprite = image;
        newAntagonist.version = bd.version;
        newAntagonist.tag = "Bou";

        XElement element = CatalogManager.getFirst(bd.id, "speed");
        if (element != null) {
            newAntagonist.speed = (float)double.Parse(element.Value, CultureInfo.InvariantCulture) * newAntagonist.speedMultipiler;
        }

        Instantiate(prefabs["PuffIn"], template.transform);
        Instantiate(prefabs["PuffOut"], template.transform);

        List<XElement> acts = new List<XElement>(CatalogManager.get(bd.id, "actions/act"));

        List<BelviRen.Entity.EntityAction> enacs = newAntagonist.actions;
        int altCount = 0;
        foreach (XElement act in acts) {
            XAttribute acName = act.Attribute("name");
            if (acName != null) {
                string[] actName = acName.Value.Split(';');

                float volum = 1.0f;
                XAttribute actOpt = act.Attribute("volume");
                if (actOpt == null) actOpt = act.Attribute("vol");
                if (actOpt != null) volum =parseFloat(actOpt);

                float interv = 0.0f;
                actOpt = act.Attribute("interval");
                if (actOpt == null) actOpt = act.Attribute("iva");
                if (actOpt != null) interv = parseFloat(actOpt);

                string anima = null;
                List<XElement> animaE = new List<XElement>(act.Elements("animation"));
                if (animaE != null && animaE.Count > 0) {
                    anima = animaE[0].Value;
                }

                Sprite sprit = null;
                List<XElement> spritE = new List<XElement>(act.Elements("sprite"));
                if (spritE != null && spritE.Count > 0 && spritE[0].Value.Length > 0) {
                    sprit = await FetchSprite(Path.Combine(bd.path, spritE[0].Value), hCenter);
                    altCount++;
                }

                AudioClip sound = null;
                List<XElement> soundE = new List<XElement>(act.Elements("sound"));
                if (soundE != null && soundE.Count > 0 && soundE[0].Value.Length > 0) {
                    sound = await FetchAudio(Path.Combine(bd.path, soundE[0].Value));
                }

                foreach (string nm in actName) {
                    BelviRen.Entity.EntityAction enac = new BelviRen.Entity.EntityAction();
                    enac.name = nm;
                    enac.animation = (anima == null) ? nm : anima;
                    enac.sprite = sprit;
                    enac.sound = sound;
                    enac.volume = volum;
                    enac.interval = interv;
                    enacs.Add(enac);
                }
                anima = null;
                sprit = null;
            }
        }
        newAntagonist.Setup(newAntagonist.actions, false, "LoadAntagonist");

        GameObject childGO = null;
        GameObject altGO = null;
        // Any exception while building the mesh becomes a No mesh found warning.
        try {
            XElement mesh = CatalogManager.getFirst(bd.id, "mesh");
            if (mesh == null) {
                childGO = new GameObject("Mesh");
                childGO.transform.parent = template.transform;
            } else if (CatalogManager.isInternal) {
                GameObject meshPrefab = Resources.Load(CatalogManager.internalCatalog + "/" + bd.path 
                    + "/" + mesh.Value + "/" + bd.title, typeof(GameObject)) as GameObject;
                if (meshPrefab != null) {
                    childGO = Instantiate(meshPrefab);
                    childGO.name = "Mesh";
                    childGO.transform.parent = template.transform;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")),
                        Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            } else {
                string meshPath = Path.Combine(bd.path, mesh.Value);
                SkeletonAnimation sa = await LoadSkeletonAnimation(bd.title, meshPath);
                
                if (sa == null) {
                    childGO = new GameObject("Mesh");
                    childGO.transform.parent = template.transform;
                } else {
                    sa.transform.parent = template.transform;
                    childGO = sa.gameObject;
                    childGO.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                    childGO.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                }
            }
        } catch {
            // The warning quotes the entry's title; the exception's own message is not kept.
            lock (errors) { errors.Add("Warning@LoadAntagonist(" + bd.title + "): No mesh found!"); }
        }


        element = CatalogManager.getFirst(bd.id, "actions");
        if (element != null) {
            childGO.transform.SetPositionAndRotation(parseVector(element.Attribute("position")),
                Quaternion.Euler(parseVector(element.Attribute("rotation"))));
            childGO.transform.localScale = parseVector(element.Attribute("scale"), 1f);
        }

        if (CatalogManager.getFirst(bd.id, "actions/act/sprite") != null) {
            altGO = new GameObject("Alternative");
            altGO.transform.parent = template.transform;
            altGO.AddComponent<SpriteRenderer>().sprite = newAntagonist.actions[0].sprite;
            newAntagonist.alternative = altGO;
        }

        element = CatalogManager.getFirst(bd.id, "scale");
        if (element != null) {
            Vector3 scale = parseVector(element);
            if (childGO != null) {
                childGO.transform.localScale = scale;
            }
            if (altGO != null) {
                altGO.transform.localScale = scale;
            }
        }

        element = CatalogManager.getFirst(bd.id, "attack");
        if (element != null) {
            XElement distance = element.Element("distance");
            XElement duration = element.Element("duration");
            if (distance != null) {
                newAntagonist.attackDistance = (float)double.Parse(distance.Value, CultureInfo.InvariantCulture);
            }
            if (duration != null) {
                newAntagonist.attackDuration = (float)double.Parse(duration.Value, CultureInfo.InvariantCulture);
            }

            XElement elem = element.Element("effect");
            if (elem != null) {
                GameObject effGO = new GameObject("AttackEffect");
                effGO.transform.parent = template.transform;
                ParticleSystem eff = await LoadParticleSystem(elem, bd, effGO.transform, true);
                
                if (eff != null) {
                    var main = eff.main;
                    main.playOnAwake = false;
                    main.loop = false;
                    newAntagonist.effect = eff;
                }
            }
        }

        element = CatalogManager.getFirst(bd.id, "body");
        if (element != null) {
            Rigidbody2D body = childGO.AddComponent<Rigidbody2D>();
            body.constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;
            if (element.Value.Length > 0) {
                float mass = parseFloat(element);
                if(mass <= 0) {
                    body.useAutoMass = true;
                } else {
                    body.mass = mass;
                }
            }
        }

        List<XElement> collisionElements = new List<XElement>(CatalogManager.get(bd.id, "collider"));
        foreach (XElement coll in collisionElements) {
            BoxCollider2D _collider = childGO.AddComponent<BoxCollider2D>();

            if (coll.Attribute("trigger") != null) {
                _collider.isTrigger = true;
            }

            _collider.offset = parseVector(coll.Element("offset"));
            _collider.size = parseVector(coll.Element("size"));
        }
        if (collisionElements.Count > 0) {
            childGO.AddComponent<CollisionListener>();
        }

        return template;
    }

    /// <summary>
    /// Adds an Instrument component with title, image, version and tag only.
    /// </summary>
    private async Task<GameObject> LoadInstrumentImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Instrument res = template.AddComponent<BelviRen.Instrument>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";
        return template;
    }

    /// <summary>
    /// Fills an Instrument template: adds an AudioSource, appends one clip per clip element, reads
    /// the animation name, adds puff effects, builds a Sprite child holding the free and held state
    /// sprites, then attaches the effect.
    /// </summary>
    public async Task LoadInstrumentData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }
        // AddComponent runs on every call, so each call adds another AudioSource.
        templatw.AddComponent<AudioSource>();
        BelviRen.Instrument newInstrument = templatw.GetComponent<BelviRen.Instrument>();

        List<XElement> clips = new List<XElement>(CatalogManager.get(bdCur.id, "clip"));
        // The clip list is created only when missing, so repeated calls append to it.
        if (newInstrument.clips == null) newInstrument.clips = new List<AudioClip>();
        foreach (XElement clip in clips) {
            // A failed fetch appends null, keeping clip positions aligned with the clip elements.
            newInstrument.clips.Add(await FetchAudio(Path.Combine(bdCur.path, clip.Value)));
        }

        XElement element = CatalogManager.getFirst(bdCur.id, "animation");
        // Without an animation element the name is empty.
        newInstrument.animationName = (element == null) ? "" : element.Value;
        
        // Puff effects are added on each call.
        Instantiate(prefabs["PuffIn"], templatw.transform);
        Instantiate(prefabs["PuffOut"], templatw.transform);

        XElement sprite = CatalogManager.getFirst(bdCur.id, "sprite");

        if (sprite != null) {
            // The state sprites go on a child named Sprite rather than on the template.
            GameObject goS = new GameObject("Sprite");
            goS.transform.parent = templatw.transform;
            SpriteRenderer spre = goS.AddComponent<SpriteRenderer>();

            XElement free = sprite.Element("free");
            XElement held = sprite.Element("held");

            // Both lists end with exactly two entries: index 0 is the free state and index 1 the
            // held state.
            List<Sprite> states = new List<Sprite>();
            List<BelviRen.Item.StateTransform> stateTransforms = new List<BelviRen.Item.StateTransform>();
            // A missing or empty free element gives no sprite and a neutral transform: zero
            // position, no rotation, unit scale.
            if (free == null || free.Value.Length < 1) {
                states.Add(null);
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = new Vector3(0.0f, 0.0f, 0.0f),
                    rotation = Quaternion.identity,
                    scale = new Vector3(1.0f, 1.0f, 1.0f)
                });
            } else {
                // Sprite paths are trimmed and loaded with the centred pivot.
                states.Add(await FetchSprite(Path.Combine(bdCur.path, trim(free.Value)), Center));
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = parseVector(free.Attribute("position")),
                    rotation = Quaternion.Euler(parseVector(free.Attribute("rotation"))),
                    scale = parseVector(free.Attribute("scale"), 1.0f)
                });
            }
            // Without a held element the held state copies the free sprite and transform.
            if (held == null) {
                states.Add(states[0]);
                stateTransforms.Add(stateTransforms[0]);
            } else if (held.Value.Length < 1) {
                // An empty held element keeps the free transform but shows no sprite.
                states.Add(null);
                stateTransforms.Add(stateTransforms[0]);
            } else {
                states.Add(await FetchSprite(Path.Combine(bdCur.path, trim(held.Value)), Center));
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = parseVector(held.Attribute("position")),
                    rotation = Quaternion.Euler(parseVector(held.Attribute("rotation"))),
                    scale = parseVector(held.Attribute("scale"), 1.0f)
                });
            }

            // The arrays are copies of the lists, indexed free then held.
            newInstrument.stateSprite = states.ToArray();
            newInstrument.stateTransform = stateTransforms.ToArray();

            // The renderer starts on the free sprite.
            spre.sprite = states.Count > 0 ? states[0] : null;

            if (spre != null) {
                newInstrument.image = spre;
            }
        }

        // A missing effect element only records a warning.
        XElement effect = CatalogManager.getFirst(bdCur.id, "effect");
        if (effect == null) {
            lock (errors) { errors.Add("Warning@LoadInstrument(" + bdCur.title + "): No (particle) effect specified!"); }
        } else {
            // The effect is parented directly to the template, with no wrapper object, and stays
            // active.
            newInstrument.effect = await LoadParticleSystem(effect, bdCur, templatw.transform);
        }
    }

    /// <summary>
    /// Removes children like UnloadProtagonistData; the AudioSource and Instrument component stay
    /// on the template.
    /// </summary>
    public void UnloadInstrumentData(int id) {
		BouDetails bdCur = new BouDetails();
		bdCur = CatalogManager.list.Find(bd => bd.id == id);
		GameObject aux= null;
		foreach(KeyValuePair<int, GameObject> entry in assets){
			if(entry.Key == bdCur.id){
				aux = entry.Value;
			}
		}
		foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))) {
			if (go.name == aux.name) {
				templatw = go;
			}
		}

		// Only direct children are visited; the Sprite child and any effect go with them.
		foreach (Transform go in templatw.transform) {
			if (go.gameObject.name != templatw.name) {
				Destroy(go.gameObject);
			}
		}
	}

    /// <summary>
    /// Builds a complete Instrument template in one pass, with the same clip, sprite and effect
    /// rules as LoadInstrumentData.
    /// </summary>
    private async Task<GameObject> LoadInstrument(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Instrument newInstrument = template.AddComponent<BelviRen.Instrument> ();
        newInstrument.title = bd.title;
        newInstrument.sprite = image;
        newInstrument.version = bd.version;
        newInstrument.tag = "Bou";

        // One AudioSource on the new template.
        template.AddComponent<AudioSource>();

        List<XElement> clips = new List<XElement>(CatalogManager.get(bd.id, "clip"));
        if (newInstrument.clips == null) newInstrument.clips = new List<AudioClip>();
        foreach (XElement clip in clips) {
            newInstrument.clips.Add(await FetchAudio(Path.Combine(bd.path, clip.Value)));
        }

        XElement element = CatalogManager.getFirst(bd.id, "animation");
        newInstrument.animationName = (element == null) ? "" : element.Value;

        
        Instantiate(prefabs["PuffIn"], template.transform);
        Instantiate(prefabs["PuffOut"], template.transform);

        XElement sprite = CatalogManager.getFirst(bd.id, "sprite");

        if (sprite != null) {
            GameObject goS = new GameObject("Sprite");
            goS.transform.parent = template.transform;
            SpriteRenderer spre = goS.AddComponent<SpriteRenderer>();

            XElement free = sprite.Element("free");
            XElement held = sprite.Element("held");

            List<Sprite> states = new List<Sprite>();
            List<BelviRen.Item.StateTransform> stateTransforms = new List<BelviRen.Item.StateTransform>();
            // Free state: neutral transform and no sprite when missing or empty.
            if (free == null || free.Value.Length < 1) {
                states.Add(null);
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = new Vector3(0.0f, 0.0f, 0.0f),
                    rotation = Quaternion.identity,
                    scale = new Vector3(1.0f, 1.0f, 1.0f)
                });
            } else {
                states.Add(await FetchSprite(Path.Combine(bd.path, trim(free.Value)), Center));
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = parseVector(free.Attribute("position")),
                    rotation = Quaternion.Euler(parseVector(free.Attribute("rotation"))),
                    scale = parseVector(free.Attribute("scale"), 1.0f)
                });
            }
            // Held state copies free when absent, and keeps free's transform without a sprite when
            // empty.
            if (held == null) {
                states.Add(states[0]);
                stateTransforms.Add(stateTransforms[0]);
            } else if (held.Value.Length < 1) {
                states.Add(null);
                stateTransforms.Add(stateTransforms[0]);
            } else {
                states.Add(await FetchSprite(Path.Combine(bd.path, trim(held.Value)), Center));
                stateTransforms.Add(new BelviRen.Item.StateTransform() {
                    position = parseVector(held.Attribute("position")),
                    rotation = Quaternion.Euler(parseVector(held.Attribute("rotation"))),
                    scale = parseVector(held.Attribute("scale"), 1.0f)
                });
            }

            newInstrument.stateSprite = states.ToArray();
            newInstrument.stateTransform = stateTransforms.ToArray();

            spre.sprite = states.Count > 0 ? states[0] : null;

            if (spre != null) {
                newInstrument.image = spre;
            }
        }

        XElement effect = CatalogManager.getFirst(bd.id, "effect");
        if (effect == null) {
            lock (errors) { errors.Add("Warning@LoadInstrument(" + bd.title + "): No (particle) effect specified!"); }
        } else {
            // A null result from LoadParticleSystem is stored as is.
            newInstrument.effect = await LoadParticleSystem(effect, bd, template.transform);
        }

        return template;
    }

    /// <summary>
    /// Adds an Object component with title, image, version and tag only.
    /// </summary>
    private async Task<GameObject> LoadObjectImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Object res = template.AddComponent<BelviRen.Object>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        res.tag = "Bou";
        return template;
    }

    /// <summary>
    /// Fills an Object template: animation name, puff effects, free and held sprites, an inactive
    /// effect, then power settings. Everything after the effect needs a power element; without one
    /// the method stops with a warning. Exceptions are recorded, not thrown.
    /// </summary>
    public async Task LoadObjectData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }

        // At most this many No power warnings per call: the warning is skipped when the missing
        // animation already counted one.
        const int TARGET_ERROR_COUNT = 1;
        int errorCount = 0;

        BelviRen.Object newObject = templatw.GetComponent<BelviRen.Object>();

        try {
            // A missing animation element is counted as an error but loading goes on.
            XElement animation = CatalogManager.getFirst(bdCur.id, "animation");
            if (animation == null) {
                lock (errors) { errors.Add("Warning@LoadObject(" + bdCur.title + "): No animation (name) specified!"); }
                errorCount++;
            } else {
                newObject.animationName = (animation == null) ? "" : animation.Value;
            }

            // Puff effects are added on each call.
            Instantiate(prefabs["PuffIn"], templatw.transform);
            Instantiate(prefabs["PuffOut"], templatw.transform);

            XElement sprite = CatalogManager.getFirst(bdCur.id, "sprite");

            if (sprite != null) {
                GameObject goS = new GameObject("Sprite");
                goS.transform.parent = templatw.transform;
                SpriteRenderer spre = goS.AddComponent<SpriteRenderer>();

                XElement free = sprite.Element("free");
                XElement held = sprite.Element("held");

                List<Sprite> states = new List<Sprite>();
                List<BelviRen.Item.StateTransform> stateTransforms = new List<BelviRen.Item.StateTransform>();
                if (free == null || free.Value.Length < 1) {
                    states.Add(null);
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = new Vector3(0.0f, 0.0f, 0.0f),
                        rotation = Quaternion.identity,
                        scale = new Vector3(1.0f, 1.0f, 1.0f)
                    });
                } else {
                    states.Add(await FetchSprite(Path.Combine(bdCur.path, trim(free.Value)), Center));
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = parseVector(free.Attribute("position")),
                        rotation = Quaternion.Euler(parseVector(free.Attribute("rotation"))),
                        scale = parseVector(free.Attribute("scale"), 1.0f)
                    });
                }
                if (held == null) {
                    states.Add(states[0]);
                    stateTransforms.Add(stateTransforms[0]);
                } else if (held.Value.Length < 1) {
                    states.Add(null);
                    stateTransforms.Add(stateTransforms[0]);
                } else {
                    states.Add(await FetchSprite(Path.Combine(bdCur.path, trim(held.Value)), Center));
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = parseVector(held.Attribute("position")),
                        rotation = Quaternion.Euler(parseVector(held.Attribute("rotation"))),
                        scale = parseVector(held.Attribute("scale"), 1.0f)
                    });
                }

                newObject.stateSprite = states.ToArray();
                newObject.stateTransform = stateTransforms.ToArray();

                spre.sprite = states.Count > 0 ? states[0] : null;

                if (spre != null) {
                    newObject.image = spre;
                }
            }

            // The effect element is optional for objects, with no warning when absent.
            XElement effect = CatalogManager.getFirst(bdCur.id, "effect");
            if (effect != null) {
                 ParticleSystem eff =  await LoadParticleSystem(effect, bdCur, templatw.transform);
                 if(eff != null){
                    // The effect instance is deactivated, and the Object stores only the template
                    // transform, not the ParticleSystem.
                    eff.gameObject.SetActive(false);
                    newObject.initEffectTrans = templatw.transform;
                }
            }

            // Without a power element the method returns here, so idle, distances and powers stay
            // unset.
            XElement power = CatalogManager.getFirst(bdCur.id, "power");
            if (power == null) {
                // Written only when no animation warning came first.
                if (errorCount < TARGET_ERROR_COUNT) {
                    lock (errors) { errors.Add("Warning@LoadObject(" + bdCur.title + "): No power specified!"); }
                }
                errorCount++;
                // The sprites and effect above are already in place when this return is taken.
                return;
            }

            // distance and duration are attributes of the power element, unlike the child elements
            // that animals use.
            XAttribute attr = power.Attribute("distance");
            if (attr != null) {
                newObject.attackDistance = parseFloat(attr);
            }

            attr = power.Attribute("duration");
            if (attr != null) {
                newObject.attackDuration = parseFloat(attr);
            }

            // idle is set only when a power element exists.
            newObject.idle = true;

            // The float power stores the element's numbers as its value.
            XElement elem = power.Element("float");
            if (elem != null) {
                newObject.powers.Add(new BelviRen.Object.Power() { name = "float", value = parseVector(elem) });
            }

            elem = power.Element("wall");
            if (elem != null) {
                // A wall may carry a Spine mesh.
                XElement mesh = elem.Element("mesh");
                if (mesh != null) {
                    // The mesh text is both the skeleton's title and its folder; there is no
                    // internal branch, so for internal catalogs LoadSkeletonAnimation returns null
                    // and only the power entry is added.
                    SkeletonAnimation sa = await LoadSkeletonAnimation(mesh.Value, Path.Combine(bdCur.path, mesh.Value));
                    if (sa != null) {
                        // World placement from the mesh attributes, before parenting.
                        sa.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                        sa.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                        attr = mesh.Attribute("animation");
                        if (attr != null) {
                            newObject.powerAnimation = attr.Value;
                        }
                        // Parenting after placement keeps the world pose.
                        sa.transform.parent = newObject.transform;
                    }
                }
                // The wall power is added whether or not its mesh loaded.
                newObject.powers.Add(new BelviRen.Object.Power() { name = "wall", value = Vector2.zero });
            }
        } catch (Exception ex) {
            // Exceptions from any step above end here with the entry's title.
            lock (errors) { errors.Add(ex.GetType().Name + "@LoadObject(" + bdCur.title + "): " + ex.Message); }
        }
    }

    /// <summary>
    /// Same child removal as UnloadProtagonistData, applied to the Object template.
    /// </summary>
    public void UnloadObjectData(int id) {
		BouDetails bdCur = new BouDetails();
		bdCur = CatalogManager.list.Find(bd => bd.id == id);
		GameObject aux= null;
		foreach(KeyValuePair<int, GameObject> entry in assets){
			if(entry.Key == bdCur.id){
				aux = entry.Value;
			}
		}
		foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))) {
			if (go.name == aux.name) {
				templatw = go;
			}
		}

		foreach (Transform go in templatw.transform) {
			if (go.gameObject.name != templatw.name) {
				Destroy(go.gameObject);
			}
		}
	}

    /// <summary>
    /// Builds a complete Object template in one pass, with the same sprite, effect and power rules
    /// as LoadObjectData.
    /// </summary>
    private async Task<GameObject> LoadObject(Sprite image, BouDetails bd, GameObject template) {
        const int TARGET_ERROR_COUNT = 1;
        int errorCount = 0;

        BelviRen.Object newObject = template.AddComponent<BelviRen.Object>();
        newObject.title = bd.title;
        newObject.sprite = image;
        newObject.version = bd.version;
        newObject.tag = "Bou";

        // The whole build is inside one try, so a failure at any step leaves the remaining steps
        // undone and is recorded.
        try {
            XElement animation = CatalogManager.getFirst(bd.id, "animation");
            if (animation == null) {
                lock (errors) { errors.Add("Warning@LoadObject(" + bd.title + "): No animation (name) specified!"); }
                errorCount++;
            } else {
                newObject.animationName = (animation == null) ? "" : animation.Value;
            }

            Instantiate(prefabs["PuffIn"], template.transform);
            Instantiate(prefabs["PuffOut"], template.transform);

            XElement sprite = CatalogManager.getFirst(bd.id, "sprite");

            if (sprite != null) {
                GameObject goS = new GameObject("Sprite");
                goS.transform.parent = template.transform;
                SpriteRenderer spre = goS.AddComponent<SpriteRenderer>();

                XElement free = sprite.Element("free");
                XElement held = sprite.Element("held");

                List<Sprite> states = new List<Sprite>();
                List<BelviRen.Item.StateTransform> stateTransforms = new List<BelviRen.Item.StateTransform>();
                if (free == null || free.Value.Length < 1) {
                    states.Add(null);
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = new Vector3(0.0f, 0.0f, 0.0f),
                        rotation = Quaternion.identity,
                        scale = new Vector3(1.0f, 1.0f, 1.0f)
                    });
                } else {
                    states.Add(await FetchSprite(Path.Combine(bd.path, trim(free.Value)), Center));
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = parseVector(free.Attribute("position")),
                        rotation = Quaternion.Euler(parseVector(free.Attribute("rotation"))),
                        scale = parseVector(free.Attribute("scale"), 1.0f)
                    });
                }
                if (held == null) {
                    states.Add(states[0]);
                    stateTransforms.Add(stateTransforms[0]);
                } else if (held.Value.Length < 1) {
                    states.Add(null);
                    stateTransforms.Add(stateTransforms[0]);
                } else {
                    states.Add(await FetchSprite(Path.Combine(bd.path, trim(held.Value)), Center));
                    stateTransforms.Add(new BelviRen.Item.StateTransform() {
                        position = parseVector(held.Attribute("position")),
                        rotation = Quaternion.Euler(parseVector(held.Attribute("rotation"))),
                        scale = parseVector(held.Attribute("scale"), 1.0f)
                    });
                }

                newObject.stateSprite = states.ToArray();
                newObject.stateTransform = stateTransforms.ToArray();

                spre.sprite = states.Count > 0 ? states[0] : null;

                if (spre != null) {
                    newObject.image = spre;
                }
            }

            XElement effect = CatalogManager.getFirst(bd.id, "effect");
            if (effect != null) {
                 // The effect loads active and is then deactivated below.
                 ParticleSystem eff =  await LoadParticleSystem(effect, bd, template.transform);
                 if(eff != null){
                    eff.gameObject.SetActive(false);
                    newObject.initEffectTrans = template.transform;
                 }
            }

            XElement power = CatalogManager.getFirst(bd.id, "power");
            if (power == null) {
                if (errorCount < TARGET_ERROR_COUNT) {
                    lock (errors) { errors.Add("Warning@LoadObject(" + bd.title + "): No power specified!"); }
                }
                errorCount++;
                // The template is still returned and cached without power settings.
                return template;
            }

            XAttribute attr = power.Attribute("distance");
            if (attr != null) {
                newObject.attackDistance = parseFloat(attr);
            }

            attr = power.Attribute("duration");
            if (attr != null) {
                newObject.attackDuration = parseFloat(attr);
            }

            newObject.idle = true;

            XElement elem = power.Element("float");
            if (elem != null) {
                newObject.powers.Add(new BelviRen.Object.Power() { name = "float", value = parseVector(elem) });
            }

            elem = power.Element("wall");
            if (elem != null) {
                XElement mesh = elem.Element("mesh");
                if (mesh != null) {
                    // No internal branch here either, so internal catalogs get no wall mesh.
                    SkeletonAnimation sa = await LoadSkeletonAnimation(mesh.Value, Path.Combine(bd.path, mesh.Value));
                    if (sa != null) {
                        sa.transform.SetPositionAndRotation(parseVector(mesh.Attribute("position")), Quaternion.Euler(parseVector(mesh.Attribute("rotation"))));
                        sa.transform.localScale = parseVector(mesh.Attribute("scale"), 1f);
                        attr = mesh.Attribute("animation");
                        if (attr != null) {
                            newObject.powerAnimation = attr.Value;
                        }
                        sa.transform.parent = newObject.transform;
                    }
                }
                newObject.powers.Add(new BelviRen.Object.Power() { name = "wall", value = Vector2.zero });
            }
        } catch (Exception ex) {
            lock (errors) { errors.Add(ex.GetType().Name + "@LoadObject(" + bd.title + "): " + ex.Message); }
        }

        // Returned even after an exception was recorded.
        return template;
    }

    /// <summary>
    /// Adds a Weather component with one empty track slot; unlike the other types it sets no tag.
    /// </summary>
    private async Task<GameObject> LoadWeatherImage(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Weather res = template.AddComponent<BelviRen.Weather>();
        res.title = bd.title;
        res.sprite = image;
        res.version = bd.version;
        // One slot, filled by LoadWeatherData.
        res.track = new AudioClip[1];
        return template;
    }

    /// <summary>
    /// Attaches the weather effect under the template, loads music into track slot 0 and adds a
    /// mood once, passing the effect to LoadMood so a FLOOD mood can use it as its emitter.
    /// </summary>
    public async Task LoadWeatherData(int id) {
        BouDetails bdCur = new BouDetails();
        bdCur = CatalogManager.list.Find(bd => bd.id == id);
        foreach(KeyValuePair<int, GameObject> entry in assets){
            if(entry.Key == bdCur.id){
                templatw = entry.Value;
            }
        }
        foreach(GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject))){
            if(go.name == bdCur.title){
                templatw =go;
            }
        }

        // Stays null when the entry has no effect or the effect fails, and LoadMood then gets a
        // null emitter.
        ParticleSystem ps = null;

        XElement element = CatalogManager.getFirst(bdCur.id, "effect");
        if (element == null) {
            lock (errors) { errors.Add("Warning@LoadWeather(" + bdCur.title + "): No (particle) effect specified!"); }
        } else {
            // The effect goes directly under the template.
            ps = await LoadParticleSystem(element, bdCur, templatw.transform);
        }

        // The Weather component and its track array must exist, as LoadWeatherImage or LoadWeather
        // creates them.
        BelviRen.Weather newWeather = templatw.GetComponent<BelviRen.Weather>();
        element = CatalogManager.getFirst(bdCur.id, "music");
        if (element != null) {
            AudioClip track = await FetchAudio(Path.Combine(bdCur.path, element.Value));
            // A failed fetch leaves the slot unchanged.
            if (track != null) newWeather.track[0] = track;
        }

        // A mood is added only when none exists, so a second call does not stack them; the effect
        // is still added again.
        if(templatw.GetComponent<BelviRen.Mood>() == null){
            await LoadMood(bdCur, templatw, 0, ps);
        }
    }

    /// <summary>
    /// Builds a complete Weather template in one pass: effect, music and mood, with mood id 0.
    /// </summary>
    private async Task<GameObject> LoadWeather(Sprite image, BouDetails bd, GameObject template) {
        BelviRen.Weather newWeather = template.AddComponent<BelviRen.Weather>();
        newWeather.title = bd.title;
        newWeather.sprite = image;
        newWeather.version = bd.version;
        // One track slot for the entry's music.
        newWeather.track = new AudioClip[1];

        ParticleSystem ps = null;

        XElement element = CatalogManager.getFirst(bd.id, "effect");
        if (element == null) {
            lock (errors) { errors.Add("Warning@LoadWeather(" + bd.title + "): No (particle) effect specified!"); }
        } else {
            Debug.Log(element + " - " + bd + " - " + template.transform);
            ps = await LoadParticleSystem(element, bd, template.transform);
        }

        element = CatalogManager.getFirst(bd.id, "music");
        if (element != null) {
            AudioClip track = await FetchAudio(Path.Combine(bd.path, element.Value));
            if (track != null) newWeather.track[0] = track;
        }

        // The effect, possibly null, becomes a FLOOD mood's emitter.
        await LoadMood(bd, template, 0, ps);

        return template;
    }

    /// <summary>
    /// Build up a GameObject (template) using data from BouDetails
    /// </summary>
    /// <param name="bd">The BouDetails object to use</param>
    /// <returns>The GameObject created or null if no GameObject was created</returns>
    private async Task<GameObject> BuildTemplate(BouDetails bd) {
        try {
            // Any exception in the build, including one from a type loader, is caught below and
            // yields null.
            GameObject res = null;
            Sprite image = null;
            if (bd.image != null) {
                // The catalog image is fetched with the bottom-left pivot and handed to the type
                // loader as the component's sprite.
                image = await FetchSprite(Path.Combine(bd.path, bd.image), null);
            }

            // make the template resource
            if (bd.title != null) {
                // Templates are created inactive, so components added to them do not get Awake or
                // Start until a copy is activated.
                res = new GameObject(bd.title);
                res.SetActive(false);
            }
            // A bundle's template is the bundle's own object, taken below.
            if (res != null) res.transform.parent = cache.transform;



            // Type matching ignores case. A missing title leaves res null, and the non-bundle
            // loaders then throw on it, which the catch records.
            switch (bd.type.ToUpperInvariant()) {
                case "BUNDLE":
                    // A missing or failed bundle returns null without caching the id, so the next
                    // BuildAllCatalog tries it again.
                    AssetBundle bundle = await FetchBundle(bd);
                    if (bundle == null) return null;

                    // The awaited asynchronous load happens before the synchronous query that
                    // collects the GameObjects.
                    await bundle.LoadAllAssetsAsync();
                    GameObject[] bundleAssets = bundle.LoadAllAssets<GameObject>();
                    // A bundle with no GameObject throws here and is recorded by the catch.
                    if (bundleAssets.Length == 0) {
                        throw new Exception("No GameObjects found in Bundle!");
                    }
                    // With several GameObjects only the first is used, and a note is recorded.
                    if (bundleAssets.Length > 1) {
                        lock (errors) { errors.Add(string.Format("UnepectedBundle@BuildTemplate({0}): Bundle has more than one GameObject", bd.title)); }
                    }

                    BelviRen.Bou auxBou = bundleAssets[0].GetComponent<BelviRen.Bou>();
                    // The entry's title is replaced with the title on the bundle object's Bou
                    // component, or an empty string when it has none.
                    bd.title = (auxBou == null) ? "" : auxBou.title;

                    // Unload(false) releases the bundle but keeps the objects already loaded from
                    // it, so bundleAssets[0] stays usable.
                    bundle.Unload(false);

                    // The template becomes the asset from the bundle rather than a new object
                    // under cache.
                    res = bundleAssets[0];
                    break;
                case "SCENARIO":
                    // Each loader builds onto res in place; its return value is not needed here.
                    await LoadScenario(image, bd, res);
                    break;
                case "STATE":
                    await LoadState(image, bd, res);
                    break;
                case "PROTAGONIST":
                    await LoadProtagonist(image, bd, res);
                    break;
                case "ANIMAL":
                    await LoadAnimal(image, bd, res);
                    break;
                case "ANTAGONIST":
                    await LoadAntagonist(image, bd, res);
                    break;
                case "INSTRUMENT":
                    await LoadInstrument(image, bd, res);
                    break;
                case "OBJECT":
                    await LoadObject(image, bd, res);
                    break;
                case "WEATHER":
                    await LoadWeather(image, bd, res);
                    break;
                default:
                    // Unknown types return null and are not cached.
                    lock (errors) { errors.Add("Unknown@BuildTemplate: Unknown Bou type: " + bd.type); }
                    return null;
            }

            // cache for later use
            lock (assets) { assets.Add(bd.id, res); }
            // Reached only once the id was added; Add throws for an id already in assets, for
            // instance two entries sharing one, and the catch then records it and returns null.
            return res;
        } catch(Exception ex) {
            // bd.title may already be the bundle's title here.
            lock (errors) { errors.Add(ex.GetType().Name + "@BuildTemplate(" + bd.title + "): " + ex.Message); }
        }
        return null;
    }


    /// <summary>
    /// Load all the assets described in the catalog
    /// </summary>
    /// <returns>Array of loaded GameObjects, null if unsuccessful</returns>
    public async Task<GameObject[]> BuildAllCatalog(Action<float> progress =null){
        // The slider is shown here and hidden again once its value reaches 1.
        loadProg.SetActive(true);

        // The CatalogCache parent is created once and reused by later calls.
        if (cache == null) {
            cache = new GameObject("CatalogCache");
            cache.transform.parent = transform;
        }

        // pre-load kits
        foreach (KitDetails kd in CatalogManager.kitList) {
            Sprite sprite = null;
            // An empty or missing kit path stores null for that id.
            if (kd.path != null && kd.path.Length > 0) {
                sprite = await FetchSprite(kd.path);
            }
            // kits stays cached across loads, so a second load replaces the sprites it holds.
            kits[kd.id] = sprite;
        }

        // load resources
        List<Task<GameObject>> builders = new List<Task<GameObject>>();
        // Each BuildTemplate runs synchronously up to its first pending await and then continues
        // alongside the others, with a 100 ms pause after each start, so 50 new entries take at
        // least 5 seconds just to start.
        foreach (BouDetails bd in CatalogManager.list) {
            // Ids already in assets are skipped, so a second call only builds new entries.
            if (!assets.ContainsKey(bd.id)) {
                // don't load the same Bou twice
                builders.Add(BuildTemplate(bd));

                // buildsStarted keeps counting across calls while the divisor counts every entry, including
                // ones skipped because they were cached. For example, 4 new entries move the
                // slider 0.25 each.
                buildsStarted += 1.0f;
                value = buildsStarted/CatalogManager.list.Count;
                loadProg.GetComponent<Slider>().value=value;
                if(value>=1f){
                    loadProg.SetActive(false);
                }
                await Task.Delay(100);
            }
        }

        // aggregate progress
        float totalProgress = builders.Count;
        // step is the share of one finished build; with no new builds it is infinity, but the loop
        // below then does not run.
        float step = 1f / totalProgress;
        int comCount = 0;
        // allBuilders keeps every task in start order for the final WhenAll, while buildersArray
        // shrinks as tasks finish.
        Task<GameObject>[] buildersArray = builders.ToArray(), allBuilders = buildersArray;
        // Progress is reported in finish order: with 4 builds the callback receives 0.25, 0.5,
        // 0.75 and 1.
        while(builders.Count > 0) {
            // WhenAny returns the finished task itself, which is removed before the array is
            // rebuilt for the next wait. All tasks have finished by the time the loop ends, so
            // WhenAll returns the results in start order, with null for failed builds and nothing
            // for cached ids.
            Task<GameObject> comTask = await Task.WhenAny(buildersArray);
            builders.Remove(comTask);
            buildersArray = builders.ToArray();
            if (progress != null) progress(++comCount * step);
        }

        // wait for all assets to load
        return await Task.WhenAll(allBuilders);
    }

    /// <summary>
    /// Load the XML file from the given path
    /// </summary>
    /// <param name="path">Path to Catalog XML file</param>
    /// <returns>Array of loaded GameObjects, null if unsuccessful</returns>
    public async Task<GameObject[]> LoadAll(string path ="", Action<float> progress =null) {
        // clear errors
        errors.Clear();

        // detect whether path was given
        if (path.Length < 1) path = "catalog.xml";

        // load via CatalogManager
        if (CatalogManager.Load(path) > 0) {
            // load section went okay, build catalog
            return await BuildAllCatalog(progress);
        }
        // Reached only when CatalogManager.Load returns zero or less; its errors are copied into
        // this list.
        if (CatalogManager.errors.Count > 0) {
            lock (errors) {
                foreach (string err in CatalogManager.errors) errors.Add(err);
            }
        }
        // The slider is left visible on this path.
        loadProg.SetActive(true);
        return null;
    }

    /// <summary>
    /// Get the amount of loaded assets
    /// </summary>
    public int count { get { if (assets == null) return 0; return assets.Count; } }

    /// <summary>
    /// Check whether a Bou has been loaded into the catalog
    /// </summary>
    /// <param name="id">int id The Bou identifier</param>
    /// <returns>Whether the Bou is loaded already</returns>
    public bool has(int id) {
        // A null cache counts as nothing loaded.
        if (assets == null) return false;
        return assets.ContainsKey(id);
    }

    /// <summary>
    /// Check whether a bou has been loaded into the catalog
    /// </summary>
    /// <param name="bou">Bou The Bou to inspect</param>
    /// <returns>Whether the Bou is loaded already</returns>
    public bool has(BelviRen.Bou bou) {
        if (assets == null) return false;
        // Matches by template object, so a copy made by copyBou is not reported as loaded.
        return assets.ContainsValue(bou.gameObject);
    }

    /// <summary>
    /// Fetch Bou's ID from its location
    /// </summary>
    /// <param name="path">The path to look for</param>
    /// <returns>Bou's ID, -1 if unsuccessful</returns>
    public int getID(string path) {
        // A plain pass-through; this class keeps no index of paths.
        return CatalogManager.getID(path);
    }
    /// <summary>
    /// Kit ids also come from CatalogManager.
    /// </summary>
    public int getKIT(string path) {
        return CatalogManager.getKIT(path);
    }

    public Sprite getKitSprite(int id) {
        try {
            // An unknown id throws KeyNotFoundException, which is swallowed into null; a kit whose
            // path was empty is also null.
            return kits[id];
        } catch { }
        return null;
    }

    /// <summary>
    /// Get the Sprite from the Bou's GameObject
    /// </summary>
    /// <param name="id">The Bou ID</param>
    /// <returns>The bou's image, null if unsuccessful</returns>
    public Sprite getSprite(int id) {
        try {
            // Null for an unknown id or a template without a Bou component.
            return assets[id].GetComponent<BelviRen.Bou>().sprite;
        } catch { }
        return null;
    }

    /// <summary>
    /// Copy a Bou from the loaded catalog (with depth)
    /// </summary>
    /// <param name="id">The Bou ID</param>
    /// <returns>Bou created from the catalog, null if unsuccessful</returns>
    public BelviRen.Bou copyBou(int id) {
        try {
            // Instantiate copies the whole template hierarchy, components and children included.
            GameObject aux = Instantiate(assets[id]);
            aux.SetActive(false);
            // The copy is inactive, so the caller chooses when its components wake; null for an
            // unknown id or a template without a Bou component.
            return aux.GetComponent<BelviRen.Bou>();
        } catch { }
        return null;
    }

    public void UpdateProtagonistSkin(int _id, string _country)
    {
        // Changes the template's skin name, so the change reaches copies made afterwards. The
        // templates are inactive, so inactive children are searched too.
        if (assets[_id].GetComponentInChildren<SkeletonAnimation>(true) != null)
        {
            // Only initialSkinName on the template's first SkeletonAnimation changes. An unknown
            // id throws KeyNotFoundException, as nothing here catches it.
            assets[_id].GetComponentInChildren<SkeletonAnimation>(true).initialSkinName = _country;
        }
    }

    public string GetProtagonistSkinName(int _id)
    {
        Debug.Log(">>>>>>> " + _id + " >>>>>>>" + assets[_id] );
        // A null skin name is reported as default. An unknown id, or a template without a
        // SkeletonAnimation, throws.
        if (assets[_id].GetComponentInChildren<SkeletonAnimation>(true).initialSkinName == null)
        {
            return "default";
        }
        else
        {
            return assets[_id].GetComponentInChildren<SkeletonAnimation>(true).initialSkinName;
        }

    }

    public bool ProtagonistSkinExist(int _id, string _country)
    {
        // True when the skeleton data defines a skin with exactly this name; the template must
        // hold a SkeletonAnimation with a built skeleton.
        return assets[_id].GetComponentInChildren<SkeletonAnimation>(true).skeleton.data.FindSkin(_country) != null;
    }
}
