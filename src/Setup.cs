/*
 * Drives a startup screen. It spins a wait wheel, makes sure a content package is unpacked under
 * the app's persistent data folder, loads the catalog from it, and then offers input ports and
 * buttons to move on to another scene. Start runs DownloadFile, which sets the content paths,
 * awaits CheckUpdate to wipe stale content, then unpacks a local or freshly downloaded zip and
 * calls Load. Load fills the port dropdown by inputType, either directly or through SerialFound as
 * the serial listener's callback, and shows the ready frame. The ready flag, the dropdown and the
 * status light are shared by these steps, and SwitchScene reads the chosen option to end the
 * screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BelviRen;
using Numba.Awaiting;
using System.Threading.Tasks;
using System.IO;
using System;
using UnityEngine.Networking;
using System.Threading;
using UnityEngine.SceneManagement;



public class Setup : MonoBehaviour
{

    /// <summary>
    /// Chooses where the catalog comes from and how the port dropdown is filled. Internal reads a
    /// catalog kept under Resources and hides the ports. Select lists the system's port names.
    /// Detect waits for the serial listener to report verified ports. The WithTouch variants put a
    /// touch entry first, and Touch offers only that entry, with the dropdown hidden.
    /// </summary>
    public enum LoadType { Internal, SelectWithTouch, Select, DetectWithTouch, Detect, Touch }

    public Image black;
    /// <summary>
    /// Serial listener. Load enables it in the Detect modes with SerialFound as its callback,
    /// SerialFound reads its verified ports and count, and SwitchScene aborts it before leaving.
    /// </summary>
    public SerialListener2 seli;
    public Text errorPanel;
    public Dropdown ports;
    public LoadType inputType;
    public GameObject loaderFrame, statusFrame, readyFrame;
    /// <summary>
    /// Start copies one of these, picked at random, into Colors.main; a null or empty array leaves
    /// Colors.main untouched.
    /// </summary>
    public Color[] colors;
    public Image progressBackBar;
    public Image progressFrontBar;
    public RectTransform progressRect;
    public Text checkProgress;
    public GameObject anim;
    /// <summary>
    /// Set by Load once the catalog is loaded. Until then SerialFound only updates the progress
    /// text and adds no ports to the dropdown.
    /// </summary>
    private bool ready;
    public Button status, play, playBlocks, test;
    public bool NODEVICE;

    public Image wheel;

    //2.0 canvas
    [Header("2.0 Canvas")]
    [SerializeField] private GameObject settingsBtn, settingsMenu;
    [SerializeField] private GameObject secretMenu;

    [SerializeField] private GameObject readyArea, slogan, statusLight;
    public GameObject StatusLight { get => statusLight; }
    //languages
    [Header("Language")]
    [SerializeField] private List<LanguageText> interfaceTexts;
    [SerializeField] private GameObject buttonBorder;
    /// <summary>
    /// Two language buttons; the border moves to buttons[0] when isPt is chosen and to buttons[1]
    /// otherwise.
    /// </summary>
    [SerializeField] private GameObject[] buttons;
    /// <summary>
    /// stsLight keeps the last state passed to UpdateStatusLight so ChangeLanguage can redraw the
    /// light's text. isPt starts true, so ptText is shown until ChangeLanguage(false).
    /// </summary>
    private bool stsLight, isPt = true;

    private bool rotate = true;
    private Coroutine rotateRoutine;
    /// <summary>
    /// Turns per second for the wait wheel, shared by all instances; -0.25 gives -90 degrees per
    /// second.
    /// </summary>
    public static float rps = -0.25f;


    /// <summary>
    /// Collects the names of the listener's verified ports, each name once per call, and shows how
    /// many found ports are verified, e.g. 2 of 5 as "2 / 5". Before ready it stops there.
    /// Afterwards it appends the names to the dropdown, selects the first option if none is
    /// selected and enables the dropdown. The parameters are not read, and it returns at once for
    /// an internal catalog.
    /// </summary>
    public void SerialFound(int count = 0, int[] slots = null, string error = null)
    {
        if (CatalogManager.isInternal)
            return;

        List<string> ret = new List<string>();
        if (seli != null && seli.portsVerified != null)
        {
            foreach (System.IO.Ports.SerialPort dev in seli.portsVerified)
            {
                if (dev == null)
                    continue;
                if (!ret.Contains(dev.PortName))
                    ret.Add(dev.PortName);
            }
        }
        if (checkProgress != null)
        {
            if (seli != null && seli.portsCount > 0)
                checkProgress.text = seli.portsVerified.Count.ToString() + " / " + seli.portsCount.ToString();
            else
                checkProgress.gameObject.SetActive(false);
        }

        if (ready)
        {
            if (ret.Count > 0)
            {
                if (ports.value < 0)
                {
                    ports.value = 0;
                    ports.RefreshShownValue();
                }
                ports.interactable = true;
            }
            ports.AddOptions(ret);
        }
    }


    /// <summary>
    /// Dropdown change handler. Option 0, the touch entry in the touch modes, turns the status
    /// light yellow, and any later option turns it green. It reads ports.options[mode], so mode
    /// must be a valid option index.
    /// </summary>
    public void ChangeMode(int mode)
    {
        Debug.Log(mode.ToString() + " = " + ports.options[mode]);
        if (mode > 0)
        {
            UpdateStatusLight(true);
        }
        else
        {
            UpdateStatusLight(false);
        }
    }

    void Awake()
    {
        // Keeps this object alive across scene loads until SwitchScene, which destroys it with
        // its scene, so its Update and wheel do not go on in the next scene.
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Order matters here. Recheck clears the dropdown and adds the touch entry before
    /// DownloadFile, so Load and SerialFound append ports after it. With a catalog already loaded
    /// (CatalogManager.count of 1 or more), content is not fetched again and the ready area shows
    /// at once.
    /// </summary>
    void Start()
    {
        readyArea.SetActive(false);
        settingsMenu.SetActive(false);
        black.gameObject.SetActive(true);
        if (colors != null && colors.Length > 0)
        {
            // Range on ints excludes the upper bound, so with 3 colors the index is 0, 1 or 2.
            int index = UnityEngine.Random.Range(0, colors.Length);
            Colors.main = colors[index];
        }
        rotateRoutine = StartCoroutine(Rotate());
        Recheck();
        progressFrontBar.gameObject.SetActive(true);
        if (CatalogManager.count < 1)
        {
            // A failure while checking, fetching or unpacking the content is shown in the error
            // panel, as loading errors are.
            DownloadFile().ContinueWith(t =>
            {
                // The continuation runs on the captured main-thread synchronization context
                // because it touches UI objects. The task's exception is an AggregateException, so
                // its InnerException holds the actual error.
                if (t.IsFaulted)
                {
                    Exception e = t.Exception.InnerException;
                    errorPanel.text = $"{e.GetType().Name}@Setup.DownloadFile: {e.Message}";
                    status.GetComponentInChildren<Text>().color = Color.red;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        else
        {
            progressFrontBar.gameObject.SetActive(false);
            readyArea.SetActive(true);
            settingsMenu.SetActive(false);
            if (progressBackBar != null)
                progressBackBar.gameObject.SetActive(false);
        }

        // Runs as soon as DownloadFile first awaits, so it sees only text already in the panel,
        // not errors from fetching or loading. With no catalog loaded it also blanks and disables
        // test and play.
        if (errorPanel.text.Length > 0)
        {
            status.GetComponentInChildren<Text>().color = Color.red;
            if (CatalogManager.count < 1)
            {
                test.interactable = false;
                test.GetComponentInChildren<Text>().text = "";
                play.interactable = false;
                play.GetComponentInChildren<Text>().text = "";
            }
        }
    }

    /// <summary>
    /// Shows the unpack indicator in place of the download slider and empties the progress bar. It
    /// then unpacks the zip at file into path on a thread-pool thread so frames keep running.
    /// decompressIsDone stays false until DeleteFile sets it.
    /// </summary>
    private async Task DecZip(string file, string path)
    {
        string zipFilePath = file;
        string extractTo = path;
        Debug.Log("dec");
        decompressIsDone = false;
        decompressImage.gameObject.SetActive(true);
        downloadSlider.gameObject.SetActive(false);
        var progressMax = progressRect.rect.width;
        progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 0);
        await Task.Run(() => LightBuzz.Archiver.Archiver.Decompress(zipFilePath, extractTo, false));

    }

    /// <summary>
    /// Removes the file if present, and a missing file is not an error. It also marks unpacking
    /// done and hides the indicator, including when CheckUpdate calls it with no unpack running.
    /// </summary>
    private void DeleteFile(string file)
    {
        Debug.Log("teste");
        if (System.IO.File.Exists(file))
        {
            System.IO.File.Delete(file);
        }
        decompressIsDone = true;
        decompressImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Fetches a remote timestamp text and compares it with the creation time of the local
    /// catalog.xml under myLocalPath, so DownloadFile must set myLocalPath first. When the remote
    /// time is later, or the local catalog is missing, it deletes the content folder and the zip so
    /// that DownloadFile fetches them again. A failed request leaves local files as they are.
    /// </summary>
    IEnumerator CheckUpdate(string filePath)
    {
        using (UnityWebRequest req = UnityWebRequest.Get("https://content.example/manipulativo/Adm/catalogName.txt"))
        {
            // UnityWebRequest.timeout counts seconds.
            req.timeout = 10000;

            yield return req.SendWebRequest();
            if (req.isNetworkError || req.isHttpError)
            {
                Debug.Log("Download: Erro: " + req.error);
            }
            else
            {
                DateTime epoctime;
                // If the text does not parse, epoctime stays DateTime.MinValue, which is never
                // later than the local time, so only the year test below can trigger the wipe.
                DateTime.TryParse(req.downloadHandler.text, out epoctime);
                var localdatetime = System.IO.File.GetCreationTime(myLocalPath + @"catalog" + ".xml");

                // For a missing file, File.GetCreationTime returns a time in the year 1601, which
                // the Year < 1999 test catches.
                if (DateTime.Compare(epoctime, localdatetime) > 0 || localdatetime.Year < 1999)
                {
                    // Any IO failure while deleting is caught and ignored, leaving whatever was
                    // not removed in place, and DownloadFile carries on.
                    try
                    {
                        string sourcepath = Application.persistentDataPath + @"/Belviren/";
                        var dir = new FileInfo(sourcepath);
                        Debug.Log(sourcepath);
                        if (Directory.Exists(sourcepath))
                        {
                            // The content folder contains myLocalPath, so deleting it makes
                            // Directory.Exists(myLocalPath) false and sends DownloadFile to its
                            // unpack or download branch.
                            DeleteDirectory(sourcepath);
                            dir.Refresh();
                            while (dir.Exists)
                            {
                                System.Threading.Thread.Sleep(100);
                                dir.Refresh();
                            }
                        }
                        var file = new FileInfo(filePath);
                        Debug.Log(filePath);
                        if (System.IO.File.Exists(filePath))
                        {
                            DeleteFile(filePath);
                            file.Refresh();
                            while (file.Exists)
                            {
                                System.Threading.Thread.Sleep(100);
                                file.Refresh();
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                
            }
        }
    }

    /// <summary>
    /// Depth-first delete. It clears attributes so read-only files can be removed, deletes the
    /// files, recurses into subfolders, then removes the now empty folder non-recursively.
    /// target_dir must exist, or Directory.GetFiles throws.
    /// </summary>
    public static void DeleteDirectory(string target_dir)
    {
        string[] files = System.IO.Directory.GetFiles(target_dir);
        string[] dirs = System.IO.Directory.GetDirectories(target_dir);

        foreach (string file in files)
        {
            System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
            System.IO.File.Delete(file);
        }

        foreach (string dir in dirs)
        {
            DeleteDirectory(dir);
        }

        System.IO.Directory.Delete(target_dir, false);
    }

    /// <summary>
    /// Ensures the content is unpacked under persistentDataPath/Belviren/Resources/ and then loads
    /// the catalog. It publishes that folder as Global.resourcesRoot and awaits CheckUpdate. An
    /// existing folder is then loaded as is; otherwise a leftover Resources.zip is unpacked, or the
    /// zip is downloaded, unpacked and deleted. Load is called in every branch, also after a failed
    /// download.
    /// </summary>
    private async Task DownloadFile()
    {
        string fPath;

        // On the editor and Android the Resources folder is created here. On a first run with a
        // successful timestamp request, CheckUpdate's wipe (catalog.xml is missing) therefore
        // sends control to the unpack or download branch. Other platforms only set the paths.
        if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            fPath = Application.persistentDataPath + @"/Belviren/";
            Debug.Log("Download: First path: " + Application.persistentDataPath);
            Debug.Log("Download: Second path: " + fPath);
            myLocalPath = fPath + @"Resources/";
            Debug.Log("Download: Third path: " + myLocalPath);
            
            if (!Directory.Exists(myLocalPath))
            {
                Directory.CreateDirectory(myLocalPath);
            }
        }
        else if(Application.platform == RuntimePlatform.Android)
        {
            Debug.Log("Download: É Android");
            fPath = Application.persistentDataPath + @"/Belviren/";
            myLocalPath = fPath + @"Resources/";
            if (!Directory.Exists(myLocalPath))
            {
                Directory.CreateDirectory(myLocalPath);
            }
            Debug.Log("Download: existe directory" + myLocalPath);
        }
        else
        {
            fPath = Application.persistentDataPath + @"/Belviren/";
            myLocalPath = fPath + @"Resources/";
        }
        string filePath;

        filePath = System.IO.Path.Combine(fPath, "Resources.zip");

        Global.resourcesRoot = myLocalPath;
        Global.catalogFile = "catalog.xml";


        // Awaiting the coroutine keeps the folder check below from running before any wipe has
        // finished.
        await StartCoroutine(CheckUpdate(filePath));

        if (Directory.Exists(myLocalPath))
        {
            Load(progressRect, errorPanel,"");
            //dont need to redownload files, all good
        }
        else
        {
            downloadSlider.gameObject.SetActive(true);
            if (System.IO.File.Exists(filePath))
            {
                await DecZip(filePath, fPath);
                Load(progressRect, errorPanel,"");
                DeleteFile(filePath);
                Debug.Log("file deleted");
            }
            else
            {
                using (UnityWebRequest www = UnityWebRequest.Get("https://content.example/manipulativo/Resources/Resources.zip"))
                {
                    www.timeout = 10000;
                    // Request and wait for the desired page.
                    Debug.Log(www.url);

                    // DownloadHandlerFile writes straight to filePath, so its folder has to exist
                    // first.
                    if (!Directory.Exists(fPath))
                    {
                        Directory.CreateDirectory(fPath);
                    }

                    www.downloadHandler = new DownloadHandlerFile(filePath);

                    Debug.Log("android wait");
                    // Started before sending, so the slider follows downloadProgress each frame
                    // until finished is set.
                    StartCoroutine(WaitForResponse(www));
                    Debug.Log("android done");

                    await www.SendWebRequest();
                    
                    Debug.Log("web request done");
                    // Stops the WaitForResponse loop. The flag is never reset, so a second download
                    // in the same object would not show progress.
                    finished = true;
                    downloadSlider.gameObject.SetActive(false);
                    if (www.isNetworkError || www.isHttpError)
                    {
                        Debug.LogError("Cant Download File: " + www.error);
                    }
                    else
                    {
                        Debug.Log("File successfully downloaded and saved to " + fPath);
                        await DecZip(filePath, fPath);
                        DeleteFile(filePath);
                    }
                }
                Load(progressRect, errorPanel,"");
            }
                

        }
    }

    /// <summary>
    /// Copies the request's progress, 0 to 1, into the slider once per frame while finished is
    /// false.
    /// </summary>
    IEnumerator WaitForResponse(UnityWebRequest request)
    {
        while(finished == false)
        {
            downloadSlider.value = request.downloadProgress;
            yield return null;
        }

    }

    /// <summary>
    /// Loads the catalog and readies the input choices. Being async void, it returns to its caller
    /// at its first await, so DownloadFile does not wait for the catalog and a failure inside Load
    /// does not reach the handler in Start. The progressRect and errorPanel parameters hide the
    /// fields of the same names; the shown callers pass those fields.
    /// </summary>
    public async void Load(RectTransform progressRect, Text errorPanel, string path ="")
    {
        if (inputType == LoadType.Internal)
        {
            CatalogManager.internalCatalog = "Catalog";
            if (progressBackBar != null)
                progressBackBar.gameObject.SetActive(false);
            if (progressFrontBar != null)
                progressFrontBar.gameObject.SetActive(false);
            if (checkProgress != null)
                checkProgress.gameObject.SetActive(false);

            if (ports != null)
            {
                ports.interactable = false;
                ports.gameObject.SetActive(false);
            }
            if (test != null)
            {
                test.interactable = false;
                test.gameObject.SetActive(false);
            }

            Debug.Log("9");
            // An empty result means no Catalog folder under Resources, which is reported as a
            // broken catalog.
            UnityEngine.Object[] bundle = Resources.LoadAll("Catalog");
            if (bundle.Length > 0)
            {
                Debug.Log("10");
                int total = CatalogManager.Load(CatalogManager.internalCatalog + "/catalog");
                Debug.Log("11");
                // A count below 1 means nothing usable was loaded. The screen still turns ready so
                // the error can be read, but ports, play and test are disabled.
                if (total < 1)
                {
                    ready = true;
                    SerialFound();
                    if (play != null && ports != null && test != null)
                    {
                        ports.interactable = false;
                        play.interactable = false;
                        test.interactable = false;
                    }
                    string errs = "Internal catalog.xml has problems!";
                    if (CatalogManager.errors.Count > 0)
                    {
                        errs += "\n\nErrors:\n";
                        foreach (string s in CatalogManager.errors)
                        {
                            errs += s + "\n";
                        }
                        errorPanel.text = errs;
                    }
                    readyFrame.SetActive(true);
                    errorPanel.text = errs;
                }
                else
                {
                    await Global.Catalog.BuildAllCatalog();
                    ready = true;
                    SerialFound();
                    readyFrame.SetActive(true);
                }
            }
            else
            {
                string errs = "catalog.xml has problems";
                if (CatalogManager.errors.Count > 0)
                {
                    errs += "\n\nErrors:\n";
                    foreach (string s in CatalogManager.errors)
                    {
                        errs += s + "\n";
                    }
                    errorPanel.text = errs;
                }
                if (play != null && ports != null && test != null)
                {
                    ports.interactable = false;
                    play.interactable = false;
                    test.interactable = false;
                }
                readyFrame.SetActive(true);
                errorPanel.text = errs;
            }
            return;
        }

        // When catalog.xml is not found, configFile is overwritten with the contents of
        // config.txt, which is then used as a file or folder path.
        string configFile = CatalogManager.findFile("catalog.xml", true);
        if (path.Length < 1)
            path = "catalog.xml";
        if (configFile == null || configFile.Length < 1)
        {
            string error = "catalog.xml not found";

            configFile = CatalogManager.getContents("config.txt");
            string root = CatalogManager.Root;
            if (root != null && root.Length > 0)
            {
                // If config.txt names an existing file, its file name becomes the catalog to load.
                // If it names a folder holding catalog.xml, the error is cleared; otherwise the
                // root is added to the message.
                if (File.Exists(configFile))
                {
                    path = Path.GetFileName(configFile);
                }
                else if (File.Exists(Path.Combine(configFile, path)))
                {
                    error = "";
                }
                else
                {
                    error += " at:\n" + CatalogManager.Root;
                }
            }
            else
            {
                if (configFile == null || configFile.Length < 1)
                    error += "!\n\nCreate a config.txt at:\n" + Directory.GetCurrentDirectory() + "\n";
                else
                    error += "!\n\nFound a config.txt points to:\n" + configFile;
            }
            if (CatalogManager.errors.Count > 0)
            {
                error += "\n\nErrors:\n";
                foreach (string s in CatalogManager.errors)
                {
                    error += s + "\n";
                }
            }
            // The message is shown only when config.txt does not name an existing file.
            if (!File.Exists(configFile))
                errorPanel.text = error;
        }
        if (path.Length < 1)
            path = "catalog.xml";
        // The width is read before the bar is emptied because the delegate scales by the full
        // width: with a 400-unit bar, a progress of 0.25 sets the width to 100.
        var progressMax = progressRect.rect.width;
        progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 0);
        System.Action<float> progress = delegate (float p)
        {
            var value = p * progressMax;
            progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, value);
        };

        await Global.Catalog.LoadAll(path, progress);

        // Rotate loops while rotate is true, so the wheel is stopped here.
        if (rotateRoutine != null)
            StopCoroutine(rotateRoutine);

        // Loader errors replace any earlier panel text, one indented line each.
        if (CatalogLoader.errors.Count > 0)
        {
            errorPanel.text = "";
            foreach (string s in CatalogLoader.errors)
                errorPanel.text += "    " + s + "\n";

        }

        if (inputType == LoadType.Detect || inputType == LoadType.DetectWithTouch)
        {
            // The listener calls SerialFound as ports are verified. Until ready is set below,
            // those calls only update the progress text.
            seli.Enable(SerialFound, false);
        }
        else if (inputType == LoadType.Select || inputType == LoadType.SelectWithTouch)
        {
            // Names are appended after the touch entry that Recheck may have added.
            List<string> ret = new List<string>(DeviceProbe.GetPortNames());
            if (ret.Count > 0)
            {
                if (ports.value < 0)
                {
                    ports.value = 0;
                    ports.RefreshShownValue();
                }
                ports.interactable = true;
            }
            ports.AddOptions(ret);
        }

        // Hides the whole progress bar through its parent.
        progressRect.transform.parent.gameObject.SetActive(false);
        ready = true;
        SerialFound();
        // SwitchScene indexes ports.options, so with no option to choose, play and test are
        // disabled if shown.
        if (ports.options.Count < 1)
        {
            if (play != null && play.gameObject.activeSelf)
                play.interactable = false;
            if (test != null && test.gameObject.activeSelf)
                test.interactable = false;
        }
        readyFrame.SetActive(true);
        if(anim != null)
        {
            anim.SetActive(true);
        }
    }


    // Update is called once per frame
    void Update()
    {
        // The checks exclude each other within a frame, in this order: Escape quits, Tab toggles
        // the status frame, and only while the ready frame shows do F1 and Return or Space leave
        // the scene. KeyManager runs every frame regardless.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
        else if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (statusFrame != null)
                ShowStatus(!statusFrame.activeSelf);
        }
        else if (readyFrame != null && readyFrame.activeSelf)
        {
            if (Input.GetKeyUp(KeyCode.F1))
            {
                SwitchScene("Probe2");
            }
            else if (Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.Space))
            {
                SwitchScene("World4");
            }
        }

        KeyManager();
    }

    /// <summary>
    /// The status and loader frames are shown alternately, never both.
    /// </summary>
    public void ShowStatus(bool state)
    {
        loaderFrame.SetActive(!state);
        statusFrame.SetActive(state);
    }

    /// <summary>
    /// Empties the dropdown. In the touch modes it adds a "Digital" entry at index 0 and selects
    /// it. Touch hides the dropdown and the WithTouch modes leave it usable, while the other modes
    /// leave it empty for Load to fill.
    /// </summary>
    public void Recheck()
    {
        ports.ClearOptions();
        if (inputType == LoadType.Touch)
        {
            ports.AddOptions(new List<string> { "Digital" });
            if (ports.value < 0)
            {
                ports.value = 0;
                ports.RefreshShownValue();
            }
            ports.gameObject.SetActive(false);
        }
        else if (inputType == LoadType.SelectWithTouch || inputType == LoadType.DetectWithTouch)
        {
            ports.AddOptions(new List<string> { "Digital" });
            if (ports.value < 0)
            {
                ports.value = 0;
                ports.RefreshShownValue();
            }
            ports.interactable = true;
        }

    }

    /// <summary>
    /// Turns the wheel by rps turns per second of frame time, e.g. -0.25 × 360 × 0.02 s = -1.8
    /// degrees on a 20 ms frame. Each step then waits at least 0.01 s.
    /// </summary>
    IEnumerator Rotate()
    {
        while (rotate)
        {
            wheel.transform.Rotate(new Vector3(0, 0, rps * 360 * Time.deltaTime));
            yield return new WaitForSeconds(0.01f);
        }

    }

    /// <summary>
    /// Stops the serial listener, hands the chosen port to BelviRen.Settings.portName, loads the
    /// scene and destroys this object. An internal catalog, or the touch entry matched in either
    /// language, stores an empty port name. ports must hold at least one option.
    /// </summary>
    public void SwitchScene(string scene)
    {
        Debug.Log("Switching to Scene: " + scene);

        seli.Abort();
        if (CatalogManager.isInternal || ports.options[ports.value].text == interfaceTexts[2].ukText || ports.options[ports.value].text == interfaceTexts[2].ptText)
        {
            BelviRen.Settings.portName = "";
        }
        else
        {
            BelviRen.Settings.portName = ports.options[ports.value].text;
        }

        SceneManager.LoadScene(scene);
        Destroy(gameObject);
    }
    /// <summary>
    /// Holding Left Shift while T goes down opens the secret menu; this method only opens it.
    /// </summary>
    void KeyManager()
    {
        if (Input.GetKey(KeyCode.LeftShift) & Input.GetKeyDown(KeyCode.T))
        {
            secretMenu.SetActive(true);
        }
    }

    /// <summary>
    /// Swaps the settings button and slogan for the settings menu.
    /// </summary>
    public void OpenSettings()
    {
        settingsMenu.SetActive(true);
        settingsBtn.SetActive(false);
        slogan.SetActive(false);
    }
    /// <summary>
    /// Sets the light's colour and its first child's text in the current language: green with
    /// interfaceTexts[0], yellow with interfaceTexts[1].
    /// </summary>
    public void UpdateStatusLight(bool on)
    {
        if (on)
        {
            StatusLight.GetComponent<Image>().color = Color.green;
            if (isPt)
            {
                StatusLight.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[0].ptText;
            }
            else
            {
                StatusLight.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[0].ukText;
            }


        }
        else
        {
            StatusLight.GetComponent<Image>().color = Color.yellow;

            if (isPt)
            {
                StatusLight.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[1].ptText;
            }
            else
            {
                StatusLight.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[1].ukText;
            }
        }

        stsLight = on;
    }

    /// <summary>
    /// Moves the border to the chosen language button and renames the touch entry. It relabels the
    /// dropdown's shown caption if that caption is the touch entry in either language, then redraws
    /// the status light with the stored state.
    /// </summary>
    public void ChangeLanguage(bool isPT)
    {
        isPt = isPT;
        bool touchFirst = inputType == LoadType.Touch || inputType == LoadType.SelectWithTouch || inputType == LoadType.DetectWithTouch;
        if (isPT)
        {
            buttonBorder.transform.position = buttons[0].transform.position;
            // Option 0 is the touch entry (interfaceTexts[2]) only in the modes whose list starts
            // with it; in the others it is a port name and stays.
            if (touchFirst)
                ports.options[0].text = interfaceTexts[2].ptText;
            if (ports.transform.GetChild(0).GetComponent<Text>().text == interfaceTexts[2].ukText || ports.transform.GetChild(0).GetComponent<Text>().text == interfaceTexts[2].ptText)
            {
                ports.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[2].ptText;
            }
        }
        else
        {
            buttonBorder.transform.position = buttons[1].transform.position;
            if (touchFirst)
                ports.options[0].text = interfaceTexts[2].ukText;
            if (ports.transform.GetChild(0).GetComponent<Text>().text == interfaceTexts[2].ukText || ports.transform.GetChild(0).GetComponent<Text>().text == interfaceTexts[2].ptText)
            {
                ports.transform.GetChild(0).GetComponent<Text>().text = interfaceTexts[2].ukText;
            }
        }
        UpdateStatusLight(stsLight);
    }
    /// <summary>
    /// One interface string with a ptText and a ukText version, picked by isPt.
    /// </summary>
    [System.Serializable]
    public struct LanguageText
    {
        public string textName;
        public string ptText;
        public string ukText;
    }

    //download
    [Header("Path and Download")]
    string myLocalPath;
    /// <summary>
    /// Shown while the zip downloads, and hidden by DecZip when unpacking starts.
    /// </summary>
    public Slider downloadSlider;
    public Image decompressImage;
    /// <summary>
    /// False from the start of DecZip until DeleteFile runs.
    /// </summary>
    private bool decompressIsDone;

    private bool finished;
}
