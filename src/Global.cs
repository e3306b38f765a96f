/*
 * Keeps one instance alive across scene loads and destroys later copies. It gives static access to
 * its CatalogLoader, a child SerialListener2 and the microphone permission.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// holds the global background variabls
/// </summary>
public class Global : MonoBehaviour {
    public static string catalogRoot = null;
    public static string resourcesRoot;

    public static Global _Global = null;
    public static CatalogLoader Catalog = null;
    public static string catalogFile = "";
    private static bool _canRecord = false;

    /// <summary>
    /// Searched among the singleton's children on every access; nothing is cached.
    /// </summary>
    public static SerialListener2 serialListener {
        get {
            return _Global.GetComponentInChildren<SerialListener2>();
        }
    }
    public static bool canRecord {
        get {
            return _canRecord;
        }
    }

    private void Awake() {
        // A copy in a newly loaded scene destroys its own object before touching the statics, so
        // the first instance and its catalog stay.
        if (_Global != null && _Global != this) {
            Destroy(gameObject);
            return;
        }
        Debug.Log("ENTRA AQUI");
        _Global = this;
        DontDestroyOnLoad(gameObject);
        Catalog = gameObject.AddComponent<CatalogLoader>();
    }

    private void Update() {
        if (SceneManager.GetActiveScene().name == "Probe2") {
            if (Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.Space)) {
                SceneManager.LoadScene("World2");
            }
        }
    }

    private IEnumerator Start() {
        // canRecord reads false until this first Start has run.
        _canRecord = Application.HasUserAuthorization(UserAuthorization.Microphone);
        yield return null;
    }
}
