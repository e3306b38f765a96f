/*
 * Records microphone audio into a looping clip. When stopped, it hands the clip to the touch-input
 * component and saves it as a WAV named by user text or by a numbered "MBB" name. Awake adds the
 * AudioSource, loads the counter from PlayerPrefs and asks for microphone permission; Start
 * enables the mic button only if access is granted. Teste toggles recording. Stopping shows the
 * naming panel, and Save then reads the entered text and calls Stop to store the file. `aclip`,
 * `asrc`, `emptyAudio` and `active` are shared across these calls.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Android;

public class Recorder : MonoBehaviour
{
    private bool active = false;

    /// <summary>
    /// Setting true calls Begin and setting false calls StopMic; the flag is stored either way.
    /// </summary>
    public bool Active
    {
        get
        {
            return this.active;
        }
        set
        {
            this.active = value;
            if (this.active)
            {
                this.Begin();
                return;
            }
            this.StopMic();
        }
    }

    public void Awake()
    {
        // Add AudioSource
        asrc = gameObject.AddComponent<AudioSource>();
        asrc.playOnAwake = false;

        // On the first run the key is created with 0; after that the saved counter is restored, so
        // unnamed recordings keep numbering across sessions.
        if (PlayerPrefs.HasKey("EmptyAudio"))
        {
            emptyAudio = PlayerPrefs.GetInt("EmptyAudio");
        }
        else
        {
            PlayerPrefs.SetInt("EmptyAudio", 0);
        }
        
        Permission.RequestUserPermission(Permission.Microphone);
    }

    /// <summary>
    /// Waits for the authorization prompt to finish before reading the result, so the button state
    /// reflects the user's answer.
    /// </summary>
    IEnumerator Start()
    {
        yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);

        micGO.GetComponent<Button>().interactable = Application.HasUserAuthorization(UserAuthorization.Microphone);
        yield return null;
    }

    public void OnApplicationPause(bool pause)
    {
        this.Pause(pause);
    }

    public void OnApplicationQuit()
    {
        this.StopMic();
    }

    /// <summary>
    /// First press starts recording and swaps in the recording sprite, but only if Begin succeeds.
    /// Second press stops the microphone and opens the naming panel; Save completes the recording.
    /// </summary>
    public void Teste()
    {
        if (!active)
        {
            // No microphone, or a playing source: nothing is recorded, so nothing shows it.
            if (!this.Begin()) return;
            micGO.GetComponent<Image>().sprite = micRec;
            touchInputScript.ShowRec();
            StartCoroutine(touchInputScript.FadeImage(false));
            active = true;
            return;
        }
        micGO.GetComponent<Image>().sprite = micEmpty;
        audioPanel.SetActive(false);
        recPanel.SetActive(true);
        this.StopMic();
        touchInputScript.StopRecImageEffect();
        touchInputScript.HideRec();
        active = false;
    }

    public void InputText(string text)
    {
        savedText.GetComponent<Text>().text = text;
    }

    public void Save()
    {
        Stop(savedText.GetComponent<Text>().text);
        curInputField.text = "";
        savedText.GetComponent<Text>().text = "";
        recPanel.SetActive(false);
    }

    [SerializeField] private bool canRecord = true;
    public TouchInput touchInputScript;
    public GameObject recPanel;
    public GameObject audioPanel;
    public InputField curInputField;
    public GameObject savedText;
    /// <summary>
    /// Next number for unnamed recordings, mirrored in PlayerPrefs under "EmptyAudio".
    /// </summary>
    public int emptyAudio = 0;
    public GameObject micGO;
    /// <summary>
    /// Not assigned in this class, so it stays null and Microphone calls use the default device.
    /// </summary>
    private string device;

    public Sprite micEmpty;
    public Sprite micRec;

    protected AudioClip aclip;
    protected AudioSource asrc;

    /// <summary>
    /// Returns true only when a clip was started. With no microphones it throws internally, logs
    /// and returns false.
    /// </summary>
    public bool Begin()
    {
        try
        {
           Debug.Log("Microphone not allowed");
            if (Microphone.devices.Length > 0)
            {
                Debug.Log("Microphone allowed");
                // If the source is playing, the microphone is ended and no recording starts.
                if (!asrc.isPlaying)
                {
                    int frequency;
                    int minFreq = 0;
                    int maxFreq = 0;

                    Microphone.GetDeviceCaps(device, out minFreq, out maxFreq);

                    try
                    {
                    // Get lowest settable recording frequency for device
                     if (minFreq == 0) {
                       // A minimum of 0 means the device takes any rate, so 48000 is used; caps of
                       // 44100–96000 also give 48000, and caps of 8000–16000 give 16000.
                       frequency = 48000;
                     }
                    // Otherwise we'll choose highest settable
                    // frequency due to lowest potential sampling errors.
                    else if (minFreq <= 48000 && maxFreq >= 48000)
                    {
                        frequency = 48000;
                    }
                    else
                    {
                        frequency = maxFreq;
                    }

                    // Initialize our clip
                    aclip = Microphone.Start(device, true, 60, frequency);
                    // The clip loops over 60 seconds, so a longer take overwrites its own start.
                    if (aclip == null)
                    {
                        return false;
                    }
                    asrc.clip = aclip;
                    
                    // @ Disable Play btn; the first program's recorder has no touch input.
                    if (touchInputScript != null) this.touchInputScript.playVoiceBtt.GetComponent<Button>().interactable = false;
                    canRecord = false;
                    return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                this.StopMic();
                return false;
            }
            throw new Exception("No microphones detected");
        }
        catch (Exception ex)
        {
            Debug.Log(ex.Message);
            Logger.log("Exception@InputHandler2: " + ex.Message, true);
            return false;
        }
    }

    public void StopMic()
    {
        Microphone.End(device);
    }

    /// <summary>
    /// Does nothing unless both a source and a clip exist. The clip is handed on and saved before
    /// the counter changes.
    /// </summary>
    public void Stop(string name = "MBB")
    {
        if (asrc != null && aclip != null)
        {
            Microphone.End(null); // Stop microphone

            Debug.Log(name);

            // A default, empty or null name becomes "MBB" plus the counter, for example "MBB3"
            // when the counter is 3.
            if (name == "MBB" || name == "" || name == null)
            {
                name = "MBB" + emptyAudio;
            }

            Debug.Log("SABE1: new name" + name);

            if (touchInputScript != null) touchInputScript.AddVoice(aclip);
            
            canRecord = true;
            // Save file as a file
            SaveToFile(name, aclip);

            // Any name containing "MBB" advances the counter, including one typed by the user.
            if (name.Contains("MBB"))
            {
                emptyAudio += 1;
                PlayerPrefs.SetInt("EmptyAudio", emptyAudio);
                Debug.Log("tem mbb sooo +1 = " + emptyAudio.ToString());
            }
            
            // @ Enable Play btn;
            if (touchInputScript != null) this.touchInputScript.playVoiceBtt.GetComponent<Button>().interactable = true;
        }
    }

    /// <summary>
    /// Decrements and persists the counter with no lower bound.
    /// </summary>
    public void TakeOneMBB()
    {
        emptyAudio -= 1;
        PlayerPrefs.SetInt("EmptyAudio", emptyAudio);
    }

    /// <summary>
    /// Pauses or resumes playback of the clip on the source; recording is not affected.
    /// </summary>
    public void Pause(bool pause)
    {
        if (this.asrc == null || this.aclip == null)
        {
            return;
        }
        if (pause)
        {
            this.asrc.Pause();
            return;
        }
        this.asrc.UnPause();
    }

    private void SaveToFile(string name, AudioClip clip)
    {
        if (name == null || name.Length == 0 || clip == null)
        {
            return;
        }
        
        // The date and time fields are not zero-padded, so a single-digit month or minute is
        // written as one digit.
        DateTime now = DateTime.Now;
        string outFile = string.Format("{0}_{1}-{2}-{3}T{4}.{5}.{6}",
            name, now.Year, now.Month, now.Day,
            now.Hour, now.Minute, now.Second);
        
        Debug.Log("SABE 2: " + outFile);
        
        SavWav.Save(outFile, clip);
    }
}
