/*
 * Drives a storyboard editor screen with several parts. Kit buttons are paged in groups and pick
 * which kit's items fill the item grid. Items are dragged from that grid or from the weather kit
 * (kit 0) onto board slots, whose item ids live in `slots` (0 means empty) and are passed to
 * listeners through `notify` after each change. All of this shares `kitBous`, which maps kit id to
 * items and is built by CategorizeBous, so Start must run that before Refresh, Shuffle and the
 * skin update. A recordings panel lists the .wav files under persistentDataPath/Recordings,
 * ordered by creation time, and plays or deletes them. A closet panel changes protagonist skins
 * through Global.Catalog and reloads their Spine skeletons in the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LightBuzz.Archiver;
using BelviRen;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// The drag source is kept in whoIsDragging as one int: 0–9 is an index into `bous`, 10–19 is a
/// board slot plus 10, 20 and up is a weather kit child plus 20, and -1 means no drag.
/// </summary>
public class TouchInput : InputNotifier
{
    /// <summary>
    /// Number of kit buttons on one page; group * kitsPerGroup is the offset into
    /// CatalogManager.kitList for the page shown.
    /// </summary>
    public int kitsPerGroup = 8;

    public Image black;

    /// <summary>
    /// The capacity of 8 leaves the list empty; Start appends eight zeros after the first Refresh.
    /// Entry i is the item id shown on board[i], and 0 means empty.
    /// </summary>
    public List<int> slots = new List<int>(8);

    /// <summary>
    /// Key 0 is the weather kit shown in weatherKitGroup, and key 100 is the mixed kit built by
    /// Shuffle. Every other key is a catalog kit id holding its version-1 items.
    /// </summary>
    public Dictionary <int, List<BouDetails>> kitBous = new Dictionary<int, List<BouDetails>>();
    /// <summary>
    /// Items picked by Shuffle, stored in kitBous under key 100.
    /// </summary>
    List<BouDetails> randomKit = new List<BouDetails>();
    public Camera viewport;
    public Bouppeteer3 bpt;

    public Sprite emptyBou;
    public Sprite emptyBou2;

    public Image dragMe;
    Vector2 dragStart = Vector2.zero;
    int whoIsDragging = -1;

    /// <summary>
    /// Current page of kit buttons; ShiftKit moves it by one.
    /// </summary>
    private int group;

    public GridLayoutGroup kitGroup;
    public GridLayoutGroup weatherKitGroup;

    public GameObject kitPrefab;

    public GameObject screen;
    public GameObject colorScreen;

    [SerializeField]
    public StoryBoard screenArea;

    [SerializeField]
    public Texture2D cursorMouseOn;

    /// <summary>
    /// Filled once by Refresh(true, ...), one button per page position. Later refreshes restyle
    /// kits[i] by position.
    /// </summary>
    public List<Button> kits;
    public List<Image> bous;
    public List<Image> board;
    public List<Image> closetOptions;

    /// <summary>
    /// Kit id whose items fill `bous`; SetKit computes it from the page and the button index.
    /// </summary>
    int kitSelected;
    public GameObject closeButton;
    public GameObject closetPanel;
    public GameObject closetChars;
    public Image closetChar;
    public int closetSelectedChar;
    public GameObject cameraScenario;
    public GameObject entities;

    public List<Sprite> boysCloths;
    public List<Sprite> boysClothIcons;
    public List<Sprite> girlsCloths;
    public List<Sprite> girlsClothIcons;

    public List<Sprite> centerImages;

    public List<AudioClip> voiceAudios;
    public AudioClip voiceAudio;
    public AudioSource audioSource;
    public GameObject playVoiceBtt;
    public GameObject recorderGO;
    public Image RecorderRecImage;

    /// <summary>
    /// Index of the last recording row built; -1 means no rows.
    /// </summary>
    int audioCount = -1;

    /// <summary>
    /// Set once DropAtStoryboard reaches the last board slot, and cleared by StopDrag before each
    /// storyboard drop.
    /// </summary>
    private bool droppedAtStoryboard;

    public GameObject panel;
    public GameObject audioContainer;
    public GameObject curAudioPanel;

    /// <summary>
    /// Lets UpdateAudioContainer hide the container on its first run only.
    /// </summary>
    int audioContainerInits = 0;

    int removeHelp;

    public bool needsUpdate = false;

    public List<GameObject> containersToRemove;

    public Button playBttn;
    public GameObject btnRecGO;

    UnityAction buttonCallback;

    /// <summary>
    /// Index into voiceAudios advanced by WaitVoiceToEnd.
    /// </summary>
    int currentAudio = 0;

    /// <summary>
    /// Sprite copied at StartDrag; Drop places it for drags that did not start in the item grid.
    /// </summary>
    Sprite dragClone;

    Color color_full = new Color(1, 1, 1, 1);
    /// <summary>
    /// Half alpha marks grid and weather items that cannot be dragged, either because they are
    /// already on the board or because the cell is empty.
    /// </summary>
    Color color_half = new Color(1, 1, 1, 0.5f);

    /// <summary>
    /// Read by IsPointerOverUIElement; ClosetStopDrag sets it just before the raycast.
    /// </summary>
    int CenterImageLayer;

    /// <summary>
    /// The order matters: kitBous has to exist before Refresh reads kitBous[0], and the slot zeros,
    /// Shuffle and the skin update all depend on it.
    /// </summary>
    void Start()
    {
        black.gameObject.SetActive(true);
        // A leading "Weather" entry is removed from the kit list, so kit buttons and kit keys
        // start at the next entry.
        if (CatalogManager.kitList[0].name == "Weather")
            CatalogManager.kitList.RemoveAt(0);

        viewport.backgroundColor = Colors.main;

        CategorizeBous();
        Enable(bpt.UpdateSlots);

        // Creates the kit buttons and fills the weather kit images; `slots` is still empty at this
        // point.
        Refresh(true, true);

        // One zero per board slot, so Drop's range check and OrganizeSlots have entries to work
        // on.
        for (int i = 0; i < 8; i++)
            slots.Add(0);

        CheckIfScreensEmpty();
        // Builds kit 100 and selects it, so the screen opens on the mixed kit.
        Shuffle();
        UpdateAllProtagonistsSkinsOnLoad();

        audioSource = GetComponent<AudioSource>();
        containersToRemove = new List<GameObject>();

        UpdateAudioContainer();
    }

    /// <summary>
    /// Rebuilds the recordings list from disk. The template row (child 0) shows the oldest file,
    /// and each newer file gets a clone named by its index. RemoveAudio later picks the file at
    /// that same index, in the same creation-time order.
    /// </summary>
    public void UpdateAudioContainer()
    {
        // Nothing is rebuilt if the persistent data folder is missing.
        if (Directory.Exists(Application.persistentDataPath))
        {
            string path = Application.persistentDataPath + "/Recordings";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            DirectoryInfo dir = new DirectoryInfo(path);

            // Destroys the clones from the last rebuild and resets audioCount to -1 before
            // renumbering.
            RemoveContainers();

            // RemoveContainers has just set audioCount to -1, so this holds whenever the panel has
            // its template child.
            if ((panel.transform.childCount - 1) > audioCount)
            {
                // Oldest first; RemoveAudio sorts the same way, so row indices and file positions
                // match.
                foreach (FileInfo file in dir.GetFiles("*.wav").OrderBy(p => p.CreationTime))
                {
                    audioCount++;

                    if (audioCount == 0)
                    {
                        panel.transform.GetChild(0).gameObject.SetActive(true);
                        panel.transform.GetChild(0).name = (audioCount).ToString();
                        panel.transform.GetChild(0).GetComponentInChildren<Text>().text = Path.GetFileNameWithoutExtension(file.Name);

                        // The template row is reused on every rebuild, so its old listeners are
                        // removed first. Otherwise one click would also play or delete the files
                        // of earlier rebuilds.
                        panel.transform.GetChild(0).Find("PlayButton").GetComponent<Button>().onClick.RemoveAllListeners();
                        panel.transform.GetChild(0).Find("PlayButton").GetComponent<Button>().onClick.AddListener(() => { PlayAudio(Path.GetFileNameWithoutExtension(file.Name)); });

                        panel.transform.GetChild(0).Find("RemoveButton").GetComponent<Button>().onClick.RemoveAllListeners();
                        // The template row always stands for index 0, the oldest file.
                        panel.transform.GetChild(0).Find("RemoveButton").GetComponent<Button>().onClick.AddListener(() => { RemoveAudio(0); });
                    }
                    else
                    {
                        GameObject newAudioF = Instantiate(panel.transform.GetChild(0).gameObject, panel.transform);
                        newAudioF.name = (audioCount).ToString();
                        newAudioF.GetComponentInChildren<Text>().text = Path.GetFileNameWithoutExtension(file.Name);

                        newAudioF.transform.Find("PlayButton").GetComponent<Button>().onClick.AddListener(() => { PlayAudio(Path.GetFileNameWithoutExtension(file.Name)); });
                        // The index is parsed from the row name when clicked; that name was set to
                        // audioCount above.
                        newAudioF.transform.Find("RemoveButton").GetComponent<Button>().onClick.AddListener(() => { RemoveAudio(int.Parse(newAudioF.name)); });

                        // The row index is appended to the shown name, so a file named "take" at
                        // index 2 is shown as "take_2".
                        newAudioF.transform.Find("Text").GetComponent<Text>().text = newAudioF.transform.Find("Text").GetComponent<Text>().text + "_" + newAudioF.name;
                        // Clones are tracked so the next rebuild can destroy them; the template
                        // itself is kept.
                        containersToRemove.Add(newAudioF);
                    }
                }
            } 

            // With no .wav files no row was used, so the template is hidden.
            if (audioCount == -1)
            {
                panel.transform.GetChild(0).gameObject.SetActive(false);
            }

            if (audioContainerInits == 0)
            {
                audioContainer.SetActive(false);
                audioContainerInits++;
            }
        }
    }

    /// <summary>
    /// Destroys each cloned row and resets the row counter, so the next rebuild numbers from 0.
    /// </summary>
    public void RemoveContainers()
    {
        foreach (GameObject audio in containersToRemove)
        {
            Destroy(audio.gameObject);
        }

        containersToRemove.Clear();
        audioCount = -1;
    }

    /// <summary>
    /// Matches `name` against file names without extension; each match starts its own load-and-play
    /// coroutine.
    /// </summary>
    public void PlayAudio(string name)
    {
        DirectoryInfo dir = new DirectoryInfo(Application.persistentDataPath + "/Recordings/");
        FileInfo[] info = dir.GetFiles("*.wav");

        foreach (FileInfo f in info)
        {
            Debug.Log("PERCOOOOOORREEEEEEEE: " + f.FullName);

            if (Path.GetFileNameWithoutExtension(f.Name) == name)
            {
                Debug.Log("EEEENCOOOONTRAAAAAAA: " + f.Name);
                StartCoroutine(GetAudioClip(f.FullName));
            }
        }
    }

    private IEnumerator GetAudioClip(string url)
    {
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + url, AudioType.WAV))
        {
            yield return www.SendWebRequest();

            if (www.isHttpError || www.isNetworkError)
            {
                Debug.LogError(www.error);
            }
            else
            {
                voiceAudio = DownloadHandlerAudioClip.GetContent(www);
            }
        }

        audioSource.clip = voiceAudio;
        audioSource.Play();
    }

    /// <summary>
    /// `number` is a row index from UpdateAudioContainer, taken against the same creation-time
    /// ordering.
    /// </summary>
    public void RemoveAudio(int number)
    {
        string path = Application.persistentDataPath + "/Recordings";
        var dir = new DirectoryInfo(path);

        Debug.Log(number);
        var info = dir.GetFiles("*.wav");
        var newInfo = info.OrderBy(p => p.CreationTime).ToArray();

        if (newInfo[number] != null)
        {
            // Deleting the latest unnamed note ("MBB", the number before the recorder's emptyAudio,
            // then the time it was saved) gives its number back with TakeOneMBB.
            if (newInfo[number].Name.StartsWith("MBB" + (recorderGO.GetComponent<Recorder>().emptyAudio - 1) + "_"))
            {
                recorderGO.GetComponent<Recorder>().TakeOneMBB();
            }

            // The file is deleted before the rebuild, so the remaining rows are renumbered from 0.
            File.Delete(newInfo[number].FullName);
            UpdateAudioContainer();
        }
    }

    /// <summary>
    /// Toggles the recordings list, rebuilding it from disk each time it is opened.
    /// </summary>
    public void ShowAudios()
    {
        if (audioContainer.activeSelf == true)
        {
            audioContainer.SetActive(false);
        }
        else
        {
            // Shown first, so that the rows it rebuilds are active when their texts are looked up.
            audioContainer.SetActive(true);
            UpdateAudioContainer();
            
            var dir = new DirectoryInfo(Application.persistentDataPath + "/Recordings");

            var info = dir.GetFiles("*.wav");
            var newInfo = info.OrderByDescending(p => p.CreationTime);

            // Writes each recording's full path to the log.
            foreach (var file in info)
            {
                Debug.Log(file.FullName);
            }
        }
    }

    /// <summary>
    /// Hides the current audio panel, drops the held clip and makes the play button usable again.
    /// </summary>
    public void ClosePanel()
    {
        curAudioPanel.SetActive(false);
        voiceAudio = null;
        playBttn.interactable = true;
    }

    #region Funcao OpenRecFolder

    public void OpenRecFolder()
    {
        // Opened by the shell (the OS file browser), as Process.Start(path) does in the engine's runtime.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.persistentDataPath + "/Recordings") { UseShellExecute = true });
    }

    #endregion

    #region Funcao Play

    /// <summary>
    /// Plays whatever clip the recorder's own AudioSource holds, through this object's source.
    /// </summary>
    public void PlayAudios()
    {
        audioSource.clip = recorderGO.GetComponent<AudioSource>().clip;
        audioSource.Play();
    }

    
    /// <summary>
    /// Polls every frame until the source stops, then moves to the next voiceAudios entry. It calls
    /// PlayAudios if that entry is not null, and otherwise steps the index back.
    /// </summary>
    IEnumerator WaitVoiceToEnd()
    {
        while (audioSource.isPlaying)
        {
            yield return null;
            
        }

        currentAudio++;

        if (voiceAudios[currentAudio] != null)
        {
            PlayAudios();
        }
        else
        {
            currentAudio--;
        }
    }

    #endregion

    public void AddVoice(AudioClip voice)
    {

        voiceAudio = voice;
    }

    /// <summary>
    /// Pulses the recording indicator's alpha. Each pass lasts about one second at any frame rate
    /// because it steps by Time.deltaTime, and its last step starts the opposite pass, so the pulse
    /// repeats until StopRecImageEffect.
    /// </summary>
    public IEnumerator FadeImage(bool fadeAway)
    {
        // fade from opaque to transparent
        if (fadeAway)
        {
            // loop over 1 second backwards
            for (float i = 1; i >= 0; i -= Time.deltaTime)
            {
                // set color with i as alpha
                RecorderRecImage.color = new Color(1, 1, 1, i);
                yield return null;
            }
                // A new coroutine is started rather than looping here, so StopAllCoroutines is
                // what ends the pulse.
                StartCoroutine(FadeImage(false));
            
        }
        // fade from transparent to opaque
        else
        {
            // loop over 1 second
            for (float i = 0; i <= 1; i += Time.deltaTime)
            {
                // set color with i as alpha
                RecorderRecImage.color = new Color(1, 1, 1, i);
                yield return null;
            }
            StartCoroutine(FadeImage(true));

        }

    }

    /// <summary>
    /// StopAllCoroutines also ends any audio load or WaitVoiceToEnd running on this component. The
    /// indicator is left active but fully transparent.
    /// </summary>
    public void StopRecImageEffect()
    {
        StopAllCoroutines();
        RecorderRecImage.color = new Color(1, 1, 1, 0);
    }

    public void HideRec()
    {
        RecorderRecImage.gameObject.SetActive(false);
    }

    public void ShowRec()
    {
        RecorderRecImage.gameObject.SetActive(true);
    }

    /// <summary>
    /// Counts board images whose sprite is named "EmptySlotSingle". The close button is hidden only
    /// when every board image is empty.
    /// </summary>
    void CheckIfScreensEmpty()
    {
        int emptySlots = 0;

        for (int i = 0; i < board.Count; i++)
        {
            if (board[i].sprite.name == "EmptySlotSingle")
            {
                emptySlots++;
            }
        }

        if (emptySlots >= board.Count)
        {
            closeButton.SetActive(false);
        }
        else
        {
            closeButton.SetActive(true);
        }
        
    }

    /// <summary>
    /// Groups catalog items by kit. A key is added for every kit seen, but only version-1 items go
    /// into its list, so a key can hold an empty list, which KitHasBous reports as false.
    /// </summary>
    void CategorizeBous()
    {
        List<BouDetails> list = CatalogManager.list;

        if (list == null || list.Count < 1)
        {
            Debug.LogError("Error@TouchInput.CategorizeBous: CatalogManager is empty!");
            return;
        }

        foreach (BouDetails bou in list)
        {
            if (!kitBous.ContainsKey(bou.kit))
            {
                kitBous.Add(bou.kit, new List<BouDetails>());
            }

            if (bou.version == 1)
            {
                kitBous[bou.kit].Add(bou);
            }
        }
    }

    /// <summary>
    /// Returns the first protagonist of the given kit and version whose title contains "Boy" or
    /// "Girl" as `boy` asks, or null if none matches.
    /// </summary>
    BouDetails GetProtagonistDetails(int kit, bool boy, int version)
    {
        foreach (BouDetails bd in CatalogManager.list)
        {
            if (bd.kit == kit && bd.type == "Protagonist" && bd.version == version)
            {
                if (boy && bd.title.Contains("Boy")) return bd;
                if (!boy && bd.title.Contains("Girl")) return bd;
            }
        }

        return null;
    }

    /// <summary>
    /// Moves one page left or right within bounds. kits.Count / kitsPerGroup is integer division,
    /// so with 8 buttons and 8 per page the bound is 1, and group moves between 0 and 1.
    /// </summary>
    public void ShiftKit(int direction)
    {
        if ((direction < 0 && group > 0) || (direction > 0 && group < Mathf.CeilToInt(kits.Count / kitsPerGroup)))
        {
            group += direction;
            Refresh(false, false);
        }
    }

    /// <summary>
    /// Buttons pass i + 1, so kit ids are one more than their kit list position. For example, page
    /// 1, third button (i = 2): 1*8 + 3 = 11. The closet is updated even when the kit did not
    /// change.
    /// </summary>
    public void SetKit(int buttonIndex)
    {
        int buttonKit = group * kitsPerGroup + buttonIndex;
        if (kitSelected != buttonKit)
        {
            kitSelected = buttonKit;
            Refresh();
        }

        if (closetPanel.activeSelf)
        {
            ClosetChangeKit();
            ClosetUpdateCenterImage();
        }
    }

    /// <summary>
    /// False for a negative id, a missing key, or a kit with no items.
    /// </summary>
    bool KitHasBous(int id)
    {
        if (id < 0 || kitBous == null || !kitBous.ContainsKey(id)) return false;
        return kitBous[id].Count > 0;
    }

    /// <summary>
    /// Restyles the kit buttons for the current page and, with updateBous, the item grid and
    /// weather kit. createButtons is passed only from Start, where it instantiates the buttons; the
    /// kitBous check is skipped then.
    /// </summary>
    public void Refresh(bool createButtons = false, bool updateBous = true,
                        [CallerMemberName] string callerName = "")
    {
        int groupStart = group * kitsPerGroup;
        int newKitSelected = kitSelected;

        if (!createButtons && (kitBous == null || kitBous.Count < 1))
        {
            Debug.LogError("Error@TouchInput.Refresh: kitBous is empty!");
            return;
        }

        for (int i = 0; i < kitsPerGroup; i++)
        {
            KitDetails kit = null;

            // Page positions past the end of the kit list stay null and become disabled buttons
            // showing emptyBou.
            if (CatalogManager.kitList.Count > groupStart + i)
            {
                kit = CatalogManager.kitList[groupStart + i];
            }

            if (createButtons)
            {
                GameObject go = Instantiate(kitPrefab, kitGroup.transform);
                go.GetComponent<Image>().sprite = kit == null ? emptyBou : Global.Catalog.getKitSprite(kit.id);

                Button b = go.GetComponent<Button>();
                if (kit == null)
                {
                    b.interactable = false;
                }
                else
                {
                    // A kit button is clickable only if its kit has items and is not the selected
                    // kit.
                    b.interactable = kit.id != kitSelected && KitHasBous(kit.id);
                    // Copied into a local so each listener captures its own index rather than the
                    // loop variable.
                    int buttonIndex = i + 1;
                    b.onClick.AddListener(() => SetKit(buttonIndex));
                }

                kits.Add(b);

                // Fills one weather kit image per loop position, showing emptyBou past the end of
                // kit 0's items.
                if (i < weatherKitGroup.transform.childCount)
                {
                    weatherKitGroup.transform.GetChild(i).GetComponent<Image>().sprite = (i >= kitBous[0].Count) ? (emptyBou) : (Global.Catalog.getSprite( kitBous[0][i].id));
                }
            }
            else
            {
                Button b = kits[i];

                b.GetComponent<Image>().sprite = kit == null ? emptyBou : Global.Catalog.getKitSprite(kit.id);

                if (kit == null)
                {
                    b.interactable = false;
                }
                else
                {
                    b.interactable = kit.id != kitSelected && KitHasBous(kit.id);
                }
            }
        }

        if (updateBous)
        {
            // Snapshot of the board sprites; grid and weather items whose sprite is in it are
            // dimmed and cannot be dragged.
            List<Sprite> full = new List<Sprite>();
            foreach (Image i in board)
            {
                if (i.sprite == null)
                {
                    full.Add(null);
                }
                else
                {
                    full.Add(i.sprite);
                }
            }

            

            for (int i = 0; i < bous.Count; i++)
            {
                Image bou = bous[i];
                
                // Grid cells past the end of the selected kit's items show emptyBou2, dimmed and
                // not raycast targets.
                if (!kitBous.ContainsKey(newKitSelected) || i >= kitBous[newKitSelected].Count)
                {
                    bou.sprite = emptyBou2;
                    bou.color = color_half;
                    bou.raycastTarget = false;
                }
                else
                {
                    Color color = color_full;
                    bool raycastTarget = true;

                    bou.sprite = Global.Catalog.getSprite(kitBous[newKitSelected][i].id);

                    if (bou.sprite == emptyBou || full.Contains(bou.sprite))
                    {
                        color = color_half;
                        raycastTarget = false;
                    }

                    // Color and raycast target always change together, so both are written only
                    // when the drag state flips.
                    if (bou.raycastTarget != raycastTarget)
                    {
                        bou.color = color;
                        bou.raycastTarget = raycastTarget;
                    }
                }
            }

            // Weather items already on the board are dimmed and cannot be dragged; the others are
            // restored.
            for (int i = 0; i < kitBous[0].Count; i++)
            {
                if (full.Contains(Global.Catalog.getSprite(kitBous[0][i].id)))
                {
                    weatherKitGroup.transform.GetChild(i).GetComponent<Image>().raycastTarget = false;
                    weatherKitGroup.transform.GetChild(i).GetComponent<Image>().color = color_half;
                }
                else
                {
                    weatherKitGroup.transform.GetChild(i).GetComponent<Image>().raycastTarget = true;
                    weatherKitGroup.transform.GetChild(i).GetComponent<Image>().color = color_full;
                }
            }
        }

        // The close button state follows every refresh.
        CheckIfScreensEmpty();
    }

    /// <summary>
    /// Begins a drag: shows `dragMe` with the source's sprite and remembers the source and start
    /// position for Drop and StopDrag.
    /// </summary>
    public void StartDrag(int which)
    {
        Image img = null;
        if (which < 10) // Drag from bous screen
        {
            img = bous[which];
        }
        else if (which < 20) // Drag from a board slot
        {
            img = board[which - 10];
        }
        else // Drag from aux screen
        {
            img = weatherKitGroup.transform.GetChild(which - 20).GetComponent<Image>();
        }

        if (img.sprite == emptyBou)
        {
            // Nothing to drag, so the release acts on no earlier drag either.
            whoIsDragging = -1;
            return;
        }

        dragClone = dragMe.sprite = img.sprite;
        // Starts at the pointer with the source's rotation; Drag then resets the rotation to
        // identity.
        dragMe.transform.SetPositionAndRotation(Input.mousePosition, img.transform.rotation);
        dragMe.gameObject.SetActive(true);

        whoIsDragging = which;
        dragStart = Input.mousePosition;
    }

    public void Drag()
    {
        dragMe.transform.SetPositionAndRotation(Input.mousePosition, Quaternion.identity);
    }

    /// <summary>
    /// `which` is the target board slot. Items from the grid or the weather kit are placed here,
    /// while a board item released on another slot goes back to where it came from.
    /// </summary>
    public void Drop(int which)
    {
        if (which < 0 || which >= slots.Count)
        {
            return;
        }

        if (whoIsDragging < 0)
        {
            return; // Doesn't make sense
        }

        if (board[which].sprite != emptyBou) // Drop on a occupied slot
        {
            int fromWhereAux = whoIsDragging - 10; // 10,11 aux kit start at 10

            // Only board drags (10–19) give 0–9 here; grid drags give a negative value and nothing
            // is restored.
            if (fromWhereAux >= 0 && fromWhereAux < 10) // Drag started from a occupied slot
            {
                board[fromWhereAux].sprite = dragMe.sprite;


                Button oldBouButton = board[fromWhereAux].GetComponentInChildren<Button>(true);
                if (oldBouButton != null)
                {
                    oldBouButton.gameObject.SetActive(true);
                }
            }
            
            whoIsDragging = -1;

            return;
        }

        int what = -1;

        if (whoIsDragging >= 10 && whoIsDragging < 20) // Drag started from an empty slot, it's from an aux kit
        {
            return; // A board item released on an empty slot is taken off by StopDrag
        }
        else
        {
            // Resolves the item id from the drag source; for example, whoIsDragging 22 gives
            // kitBous[0][2].id.
            what = (whoIsDragging >= 20 ? kitBous[0][whoIsDragging - 20] : kitBous[kitSelected][whoIsDragging]).id; // Still going from kit screen
            // IndexOf finds the id if the item already sits in any slot, which keeps each item on
            // the board once.
            if (board[which].sprite != emptyBou || slots.IndexOf(what) >= 0)
            {
                return; // Something is already on this slot or Already in another slot, cannot
            }
        }

        board[which].sprite = (whoIsDragging < 10) ? (bous[whoIsDragging].sprite) : (dragClone);

        board[which].transform.GetChild(0).gameObject.SetActive(true);

        Button bouButton = board[which].GetComponentInChildren<Button>(true);
        if (bouButton != null)
        {
            bouButton.gameObject.SetActive(true);
        }

        // Board drags returned above, so this holds on every path that reaches it.
        if (whoIsDragging < 10 || whoIsDragging >= 20)
        {
            if (dragClone != null)
            {
                dragClone = null;
            }

            try
            {
                // The id is written before notify, so listeners get the new slot array. Refresh
                // then dims the placed item in the grid.
                slots[which] = what;
                notify(slots.Count, slots.ToArray());
                Refresh();
            }
            catch (Exception e)
            {
                Debug.LogWarningFormat("{0}@TouchInput.Drop: {1}", e.GetType(), e.Message);
            }
        }
        
    }

    public void StopDrag()
    {
        // droppedAtStoryboard is reset here so DropAtStoryboard can run once for this release. A drag from a board
        // slot is not put on the board again; it is handled below, and no drag (-1) does nothing.
        if (screenArea.mouseIsOver && ((whoIsDragging >= 0 && whoIsDragging < 10) || whoIsDragging >= 20))
        {
            droppedAtStoryboard = false;
            DropAtStoryboard();
        }
       
        if (whoIsDragging >= 10 && whoIsDragging < 20) // Drag started from an empty slot, it's from an aux kit
        {
            // A release within 60 pixels of the start counts as no move: the sprite is written
            // back onto its slot and its button shown again. A longer drag empties the slot.
            if (Vector2.Distance(Input.mousePosition, dragStart) < 60f)
            {
                int fromWhereAux = whoIsDragging - 10;

                board[fromWhereAux].sprite = dragMe.sprite;


                Button oldBouButton = board[fromWhereAux].GetComponentInChildren<Button>(true);
                if (oldBouButton != null)
                {
                    oldBouButton.gameObject.SetActive(true);
                }
            }
            else
            {
                EmptySlot(whoIsDragging - 10);
            }
        }

        // The drag image is hidden on every release.
        dragMe.gameObject.SetActive(false);
    }

    

    /// <summary>
    /// Clears one board slot, moves later items left to close the gap, tells listeners and
    /// re-enables the item in the grid.
    /// </summary>
    public void EmptySlot(int which)
    {
        if (slots.Count < 1)
        {
            return;
        }

        Unload(which);
        board[which].sprite = emptyBou;

        // Without includeInactive, a button that is already hidden is not found, and nothing
        // changes.
        Button bouButton = board[which].GetComponentInChildren<Button>();

        if (bouButton != null)
        {
            bouButton.gameObject.SetActive(false);
        }

        OrganizeSlots(which);
        notify?.Invoke(slots.Count, slots.ToArray());

        Refresh();
    }

    public void Unload(int which)
    {
        whoIsDragging = -1;

    }

    /// <summary>
    /// Shifts each later item left by one. For example, slots [5, 7, 9, 0, …] with which = 0 become
    /// [7, 9, 0, 0, …], with the board sprites moving along.
    /// </summary>
    public void OrganizeSlots(int which)
    {
        for (int i = which; i < slots.Count - 1; i++)
        {
            if (slots[i + 1] != 0)
            {
                slots[i] = slots[i + 1];
                board[i].sprite = board[i + 1].sprite;
                board[i].transform.GetChild(0).gameObject.SetActive(true);
                board[i + 1].sprite = emptyBou;

                Button bouButton = board[i+1].GetComponentInChildren<Button>();

                if(bouButton != null)
                {
                    bouButton.gameObject.SetActive(false);
                }
            }
            else
            {
                slots[i] = 0;
            }
        }

        // One item was taken off, so the last slot is empty after the shift (or was the one emptied).
        slots[slots.Count - 1] = 0;
    }

    /// <summary>
    /// Puts the dragged item on the first empty board slot. At the next empty slot the item is
    /// already found in `slots` and the method returns, so it is placed once. Only when the loop
    /// reaches the last slot does it clear the drag and set droppedAtStoryboard.
    /// </summary>
    public async void DropAtStoryboard() // Dropa na área do storyboard, para poder usar as coisas sem precisar colocar nas imagens da tela cheia

    {
        if (!droppedAtStoryboard)
        {
            for (int i = 0; i < board.Count; i++)
            {
                if (board[i].sprite == emptyBou)
                {
                    // Grid item 0 is refused while CheckSlotsLandscapes finds a child under
                    // cameraScenario.
                    if (!(whoIsDragging == 0 && CheckSlotsLandscapes())) // Não deixa colocar 2 cenários ao mesmo tempo
                    {
                        int what = -1;

                        if (whoIsDragging < 10 || whoIsDragging >= 20)
                        {
                            if (whoIsDragging >= 20)
                            {
                                what = kitBous[0][whoIsDragging - 20].id;
                            }
                            else
                                what = kitBous[kitSelected][whoIsDragging].id; // Still going from kit screen
                            if (board[i].sprite != emptyBou || slots.IndexOf(what) >= 0)
                            {
                                return; // Something is already on this slot or Already in another slot, cannot
                            }
                        }

                        // StopDrag sends only grid (0–9) and weather (20+) drags here, so the else
                        // branch is the weather kit.
                        if (whoIsDragging < 10)
                        {
                            board[i].sprite = bous[whoIsDragging].sprite;
                        }
                        else
                            board[i].sprite = weatherKitGroup.transform.GetChild(whoIsDragging - 20).GetComponent<Image>().sprite;



                        board[i].transform.GetChild(0).gameObject.SetActive(true);

                        if (whoIsDragging < 10 || whoIsDragging >= 20)
                        {
                            if (dragClone != null)
                            {
                                dragClone = null;
                            }

                            try
                            {
                                BouDetails bd = CatalogManager.list.Find(ba => ba.id == what);

                                slots[i] = what;

                                // Listeners get the updated slot array, and Refresh dims the
                                // placed item.
                                notify?.Invoke(slots.Count, slots.ToArray());

                                Refresh();
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarningFormat("{0}@TouchInput.Drop: {1}", e.GetType(), e.Message);
                            }
                        }
                    }
                }
                if (i == board.Count - 1)
                {
                    whoIsDragging = -1;
                    droppedAtStoryboard = true;
                }
            }
        }
    }

    /// <summary>
    /// True when cameraScenario has any child.
    /// </summary>
    bool CheckSlotsLandscapes()
    {
        if (cameraScenario.transform.childCount > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Rebuilds kit 100. Entry i-1 is taken from a kit key drawn at random from 1 up to
    /// kitBous.Count - 1. For example, with keys 0–5 (Count 6), i runs 1–4 and the kit gets 4
    /// items, item 0 to item 3 of randomly drawn kits.
    /// </summary>
    public void Shuffle() // Shuffle all kids in a random kits, except BG
    {
        if (kitBous.ContainsKey(100))
        {
            // Selects another kit first so Refresh runs while kit 100 still exists, then removes
            // the old mixed kit.
            SetKit(0);
            kitBous.Remove(100);
        }

        int random = 0;

        randomKit = new List<BouDetails>();

        for (int i = 1; i < kitBous.Count - 1; i++)
        {
            // Random.Range with ints excludes its maximum, so key 0, the weather kit, is never
            // drawn.
            random = UnityEngine.Random.Range(1, kitBous.Count);

            randomKit.Add(kitBous[random][i - 1]);
        }

        kitBous.Add(100, randomKit);
        // SetKit adds group*kitsPerGroup, so the page offset is taken off to select kit 100 on any page.
        SetKit(100 - group * kitsPerGroup);
    }

    public void WeatherKit()
    {
    }

    public void AddNightToKits()
    {
        // Every kit but the weather kit 0, by its key: the keys need not be contiguous (the shuffled kit is 100).
        foreach (int i in kitBous.Keys.Where(k => k != 0))
        {
            // Each call inserts again, so a kit gains one copy of the weather item per call.
            kitBous[i].Insert(0, kitBous[0][0]);
        }
    }

    /// <summary>
    /// Empties every board slot with one notification and one Refresh, without shifting anything.
    /// </summary>
    public void EmptyAllSlots()
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots.Count < 1)
            {
                return;
            }
            board[i].sprite = emptyBou;

            Button bouButton = board[i].GetComponentInChildren<Button>();

            if (bouButton != null)
            {
                bouButton.gameObject.SetActive(false);
            }

            slots[i] = 0;
        }

        notify?.Invoke(slots.Count, slots.ToArray());

        Refresh();
    }

    /// <summary>
    /// Toggles the closet. Opening it hides the storyboard, moves the kit buttons under the closet
    /// panel, fills both protagonist portraits and the skin options, and blocks entity dragging.
    /// Closing reverses this.
    /// </summary>
    public void ClosetBtt()
    {
        if (closetPanel.activeSelf)
        {
            screenArea.gameObject.SetActive(true);
            kitGroup.transform.SetParent(transform);
            closetPanel.SetActive(false);
            kitGroup.transform.GetChild(0).gameObject.SetActive(true);

            EntityScreenManager.blockDrag = false;
        }
        else
        {
            screenArea.gameObject.SetActive(false);
            kitGroup.transform.SetParent(closetPanel.transform);
            kitGroup.transform.GetChild(0).gameObject.SetActive(false);
            closetChars.SetActive(true);
            // Portrait 1 is the boy at position 4 and portrait 0 is the girl at position 3, as
            // ClosetGetProtagonistPosition gives.
            ClosetUpdateClothesOptions(1, kitSelected);
            ClosetUpdateClothesOptions(0, kitSelected);
            ClosetUpdateCenterImage();
            ClosetUpdateOptions();
            closetPanel.SetActive(true);

            EntityScreenManager.blockDrag = true;
        }
    }

    /// <summary>
    /// Shows the first two protagonists of the selected kit, in list order, on portraits 0 and 1.
    /// </summary>
    void ClosetChangeKit()
    {
        List<int> closetProtagonistPos = new List<int>();

        for (int i = 0; i < kitBous[kitSelected].Count; i++)
        {
            if (kitBous[kitSelected][i].type == "Protagonist")
            {
                closetProtagonistPos.Add(i);
            }
        }

        closetChars.transform.GetChild(0).transform.GetChild(0).GetComponent<Image>().sprite = Global.Catalog.getSprite(kitBous[kitSelected][closetProtagonistPos[0]].id);
        closetChars.transform.GetChild(1).transform.GetChild(0).GetComponent<Image>().sprite = Global.Catalog.getSprite(kitBous[kitSelected][closetProtagonistPos[1]].id);
    }

    /// <summary>
    /// `id` 1 selects the boy and 0 the girl for the center image and skin options.
    /// </summary>
    public void ClosetSetSelectedChar(int id)
    {
        closetSelectedChar = id;

        List<int> closetProtagonistPos = new List<int>();

        for (int i = 0; i < kitBous[kitSelected].Count; i++)
        {
            if (kitBous[kitSelected][i].type == "Protagonist")
            {
                closetProtagonistPos.Add(i);
            }
        }

        ClosetUpdateCenterImage();
        ClosetUpdateOptions();


    }

    /// <summary>
    /// Applies skin `n`, named after kit list entry n, to the selected protagonist in the catalog.
    /// Every scene entity with a matching Protagonist title is then reloaded to show it.
    /// </summary>
    public void ClosetChangeProtagonist(int n)
    {
        int closetSelectedKit = ClosetGetSelectedKit(kitSelected);
        string skinName = CatalogManager.kitList[n].name;

        Global.Catalog.UpdateProtagonistSkin(kitBous[kitSelected][ClosetGetProtagonistPosition(closetSelectedChar, closetSelectedKit)].id, skinName);
        
        for (int j = 0; j < entities.transform.childCount; j++)
        {
            if (entities.transform.GetChild(j).GetComponent<Protagonist>() != null)
            {
                if (entities.transform.GetChild(j).GetComponent<Protagonist>().title == kitBous[kitSelected][ClosetGetProtagonistPosition(closetSelectedChar, closetSelectedKit)].title)
                {
                    // Set before the reload, since initializing the Spine component applies
                    // initialSkinName.
                    entities.transform.GetChild(j).GetComponentInChildren<SkeletonAnimation>().initialSkinName = skinName;
                    entities.transform.GetChild(j).GetComponent<Protagonist>().RefreshEntityWalk();

                    Entity protag = entities.transform.GetChild(j).GetComponent<Entity>();

                    // The skeleton reload is skipped while the entity is in the "ko" state. The reload
                    // makes a new animation state, so the entity attaches its handlers to it again.
                    if (protag.doing != "ko")
                    {
                        EditorForceReloadSkeletonDataAssetAndComponent(entities.transform.GetChild(j).GetComponentInChildren<SkeletonAnimation>());
                        protag.Start();
                    }

                    protag.drop(true);
                }
            }
        }

        ClosetUpdateCenterImage();
        ClosetUpdateClothesOptions(closetSelectedChar, closetSelectedKit);
        Refresh();
    }

    /// <summary>
    /// Clears the cached atlas and skeleton data so GetSkeletonData(true) reads them again, then
    /// reinitializes the component.
    /// </summary>
    static private void EditorForceReloadSkeletonDataAssetAndComponent(SkeletonRenderer component)
    {
        if (component == null)
            return;

        if (component.skeletonDataAsset != null)
        {
            foreach (AtlasAssetBase atlasAsset in component.skeletonDataAsset.atlasAssets)
            {
                if(atlasAsset != null)
                    atlasAsset.Clear();
            }

            component.skeletonDataAsset.Clear();
        }

        component.skeletonDataAsset.GetSkeletonData(true);

        EditorForceInitializeComponent(component);
    }

    /// <summary>
    /// Initialize(true) rebuilds the skeleton and LateUpdate draws it this frame; nothing happens
    /// without valid skeleton data.
    /// </summary>
    static private void EditorForceInitializeComponent(SkeletonRenderer component)
    {
        if (component == null)
            return;

        // If there is no skeletonDataAsset, abort.
        if (!SkeletonDataAssetIsValid(component.SkeletonDataAsset))
            return;

        component.Initialize(true);
        component.LateUpdate();
    }

    /// <summary>
    /// Valid when the asset exists and can produce skeleton data.
    /// </summary>
    static bool SkeletonDataAssetIsValid(SkeletonDataAsset asset)
    {
        return (asset != null && asset.GetSkeletonData(true) != null);
    }

    /// <summary>
    /// For the mixed kit 100, returns the real kit of its first protagonist that matches the
    /// selected character (girl for 0, boy for 1). Other kits, or no match, come back unchanged.
    /// For example, kit 100 holding a girl from kit 3 gives 3.
    /// </summary>
    int ClosetGetSelectedKit(int selectedKit)
    {
        if (selectedKit == 100)
        {
            for (int i = 0; i < kitBous[selectedKit].Count; i++)
            {
                if (kitBous[selectedKit][i].type == "Protagonist" && kitBous[selectedKit][i].kit != 100)
                {
                    if (closetSelectedChar == 0 && kitBous[selectedKit][i].title.Contains("Girl"))
                    {
                        selectedKit = kitBous[selectedKit][i].kit;
                        break;
                    }

                    if(closetSelectedChar == 1 && kitBous[selectedKit][i].title.Contains("Boy"))
                    {
                        selectedKit = kitBous[selectedKit][i].kit;
                        break;
                    }
                }
            }
        }

        return selectedKit;
    }

    /// <summary>
    /// Position is fixed by character, 4 for the boy and 3 for the girl, whatever the kit;
    /// UpdateAllProtagonistsSkinsOnLoad uses the same indices.
    /// </summary>
    int ClosetGetProtagonistPosition(int boy, int selectedKit)
    {
        if (boy == 1)
            return 4;
        else
            return 3;
    }

    /// <summary>
    /// Option i stands for the skin named after kit list entry i. It is shown with the matching
    /// icon only if the catalog has that skin for the selected protagonist.
    /// </summary>
    void ClosetUpdateOptions()
    {
        int closetSelectedKit = ClosetGetSelectedKit(kitSelected);

        for (int i = 0; i < closetOptions.Count; i++)
        {
            string skinName = CatalogManager.kitList[i].name;

            if (Global.Catalog.ProtagonistSkinExist(kitBous[kitSelected][ClosetGetProtagonistPosition(closetSelectedChar, closetSelectedKit)].id, skinName))
            {
                if (closetSelectedChar == 0)
                {
                    closetOptions[i].sprite = girlsClothIcons[i];
                }
                else
                {
                    closetOptions[i].sprite = boysClothIcons[i];
                }

                closetOptions[i].gameObject.SetActive(true);
            }
            else
            {
                closetOptions[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Sets portrait `boy` to the catalog sprite of that character's protagonist in selectedKit.
    /// </summary>
    void ClosetUpdateClothesOptions(int boy, int selectedKit)
    {
        closetChars.transform.GetChild(boy).transform.GetChild(0).GetComponent<Image>().sprite = Global.Catalog.getSprite(kitBous[selectedKit][ClosetGetProtagonistPosition(boy, selectedKit)].id);
    }

    /// <summary>
    /// Scales the image to 1.75 times the sprite's pixel size; for example, a 200×400 sprite
    /// becomes 350×700.
    /// </summary>
    void ClosetUpdateCenterImage()
    {
        int selectedSkin = ClosetGetActiveSkin();
        closetChar.sprite = GetCenterImageSprite(closetSelectedChar, selectedSkin);
        closetChar.rectTransform.sizeDelta = new Vector2(closetChar.sprite.rect.width * 1.75f, closetChar.sprite.rect.height * 1.75f);
    }

    /// <summary>
    /// centerImages holds 16 sprites per kit, 8 for the boy then 8 for the girl. For example, the
    /// boy with skin 0 from real kit 3: 1*16 + 0*8 + 5 = 21.
    /// </summary>
    Sprite GetCenterImageSprite(int boy, int skin)
    {
        int charIndex = boy == 1 ? 0 : 1;

        int skinId = GetSkinId(skin);
        int kitId = GetSkinId(ClosetGetSelectedKit(kitSelected) - 1);        

        return centerImages[kitId * 16 + charIndex * 8 + skinId];
    }

    /// <summary>
    /// Maps 0–7 to a reordered 0–7; any other value gives -1.
    /// </summary>
    int GetSkinId(int id)
    {
        if (id == 0) return 5;
        else if (id == 1) return 3;
        else if (id == 2) return 1;
        else if (id == 3) return 0;
        else if (id == 4) return 6;
        else if (id == 5) return 4;
        else if (id == 6) return 7;
        else if (id == 7) return 2;

        return -1;
    }

    /// <summary>
    /// Uses the real kit as the key, so for kit 100 the protagonist is read from its own kit.
    /// </summary>
    int ClosetGetActiveSkin()
    {
        int closetSelectedKit = ClosetGetSelectedKit(kitSelected);
        string skinName = Global.Catalog.GetProtagonistSkinName(kitBous[closetSelectedKit][ClosetGetProtagonistPosition(closetSelectedChar, closetSelectedKit)].id);

        return GetCountryIdByName(skinName);
    }

    /// <summary>
    /// Returns the kit list index of the entry with this name. "default" maps to the real kit minus
    /// 1 (kit 4 gives 3), but only when the first entry is not named "default". Otherwise the
    /// result is -1.
    /// </summary>
    int GetCountryIdByName(string _name)
    {
        for (int i = 0; i < CatalogManager.kitList.Count; i++)
        {
            if (CatalogManager.kitList[i].name == _name)
            {
                return i;
            }
            else
            {
                if (_name == "default")
                {
                    return ClosetGetSelectedKit(kitSelected) - 1;
                }
            }
        }

        return -1;
    }

    public void SwitchScene(string scene)
    {
        SceneManager.LoadScene(scene);
    }

    /// <summary>
    /// Gives the protagonists at positions 3 and 4 of each kit key i + 1 the skin named after kit
    /// list entry i. This uses the same +1 offset as the kit buttons.
    /// </summary>
    public void UpdateAllProtagonistsSkinsOnLoad()
    {
        for (int i = 0; i < CatalogManager.kitList.Count; i++)
        {
            string skinName = CatalogManager.kitList[i].name;

            Global.Catalog.UpdateProtagonistSkin(kitBous[i + 1][3].id, skinName);
            Global.Catalog.UpdateProtagonistSkin(kitBous[i + 1][4].id, skinName);

        }
    }

    /// <summary>
    /// Shows the clothing icon `which` for the selected character under the pointer; whoIsDragging
    /// is left as it is.
    /// </summary>
    public void ClosetStartDrag(int which)
    {
        ClosetGetSelectedKit(kitSelected);

        if (closetSelectedChar == 1)
        {
            dragMe.sprite = boysClothIcons[which];
        }
        else
        {
            dragMe.sprite = girlsClothIcons[which];
        }

        dragMe.transform.SetPositionAndRotation(Input.mousePosition, Quaternion.identity);
        dragMe.gameObject.SetActive(true);
        dragStart = Input.mousePosition;
    }

    /// <summary>
    /// Skin `n` is applied only when the release lands on an object in the "ClosetCenterImage"
    /// layer.
    /// </summary>
    public void ClosetStopDrag(int n)
    {
        CenterImageLayer = LayerMask.NameToLayer("ClosetCenterImage");

        if (IsPointerOverUIElement())
        {
            ClosetChangeProtagonist(n);
        }

        dragMe.gameObject.SetActive(false);
        whoIsDragging = -1;

    }

    public bool IsPointerOverUIElement()
    {
        return IsPointerOverUIElement(GetEventSystemRaycastResults());
    }

    /// <summary>
    /// True if any hit, not only the topmost, is on CenterImageLayer.
    /// </summary>
    private bool IsPointerOverUIElement(List<RaycastResult> eventSystemRaysastResults)
    {
        for (int index = 0; index < eventSystemRaysastResults.Count; index++)
        { 
            RaycastResult curRaysastResult = eventSystemRaysastResults[index];
            if (curRaysastResult.gameObject.layer == CenterImageLayer)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Raycasts every UI element under the mouse through the current EventSystem.
    /// </summary>
    static List<RaycastResult> GetEventSystemRaycastResults()
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current);
        eventData.position = Input.mousePosition;
        List<RaycastResult> raysastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, raysastResults);
        return raysastResults;
    }

    /// <summary>
    /// Pairs an Image with a number; it has no members beyond the constructor.
    /// </summary>
    public abstract class BousArray
    {
        public Image image;
        public int number;

        public BousArray(Image img, int num)
        {
            image = img;
            number = num;
        }
    }
}
