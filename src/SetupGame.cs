/*
 * Runs a splash screen: it picks a random accent color, points Logger at a dated file, and fills a
 * progress bar while an audio clip plays, then loads the chosen scene. Start prepares this state
 * and starts the RenderLoadProgress coroutine. Update lets number keys change or load the target
 * at once, F1 toggle instructions, Space skip and Escape quit. Update and the coroutine share
 * nextScene, so a key pressed during loading changes where the bar leads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SetupGame : MonoBehaviour
{
    /// <summary>
    /// Both stay white unless Start picks from colors; it then uses that color at half alpha while
    /// loading.
    /// </summary>
    private Color progressColorLoading = Color.white, progressColorReady = Color.white;

    public Text sceneLabel, versionLabel, instructionLabel;

    private SkeletonAnimation skan;
    private AudioSource audSource;
    public string[] scenes;
    public Color[] colors;
    public Image progress;

    private float progressValue, progressMax, animDuration;
    private RectTransform progressRect;
    private Dictionary<string, AsyncOperation> loaders = new Dictionary<string, AsyncOperation>();
    private string nextScene, portName;

    /// <summary>
    /// Shows the label unless the target is the default scenes[0] with no display name; e.g.
    /// SetNextScene(scenes[0], "Manual") shows "Manual".
    /// </summary>
    void SetNextScene(string nextScene, string showName = null)
    {
        this.nextScene = nextScene;
        if (sceneLabel != null)
        {
            sceneLabel.gameObject.SetActive(showName!=null || nextScene != scenes[0]);
            sceneLabel.text = (showName == null) ? nextScene : showName;
        }
    }

    /// <summary>
    /// Progress follows audio playback time, so the bar is full when the clip ends, then nextScene
    /// loads. Once the clip has stopped (its time goes back to 0), or with no audio source, it
    /// follows the time since the start instead.
    /// </summary>
    IEnumerator RenderLoadProgress()
    {
        // E.g. with animDuration 7 and no audio, 3.5 seconds in gives progressValue 0.5 and a bar
        // half of progressMax wide.
        float started = Time.time;
        while (progressValue < 1f)
        {
            progress.color = progressColorLoading;
            progressValue = (audSource != null && audSource.isPlaying ? audSource.time : Time.time - started) / animDuration;
            progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, progressValue * progressMax);
            yield return new WaitForSeconds(0.01f);
        }
        // Loads whatever nextScene holds when progress reaches 1.
        SwitchScene(nextScene);
        yield return null;
    }


    void Start()
    {
        if (versionLabel != null)
            versionLabel.text = System.DateTime.Now.ToString("yyyy-MM-dd");

        try
        {
            skan = GetComponentInChildren<SkeletonAnimation>();
            audSource = GetComponentInChildren<AudioSource>();
            // With no animation or no audio source the length falls back to 7 seconds.
            if (skan != null && audSource != null)
                animDuration = audSource.clip.length;
            else
                animDuration = 7f;

            if (colors != null && colors.Length > 0)
            {
                // The integer Range excludes its upper bound, so 4 colors give an index from 0 to
                // 3.
                int idx = UnityEngine.Random.Range(0, colors.Length);
                BelviRen.Colors.main = colors[idx];
                progressColorLoading = new Color(colors[idx].r, colors[idx].g, colors[idx].b, .5f);
                progressColorReady = new Color(colors[idx].r, colors[idx].g, colors[idx].b, 1f);
                progress.color = BelviRen.Colors.main;
            }
        }
        catch (System.Exception e)
        {
            //Log exception
            UnityEngine.Debug.LogWarningFormat("{0}@SetupGame.Start: {1}", e.GetType().Name, e.Message);

        }

        // Without configured scenes the current scene becomes the only target, so scenes[0] below
        // exists.
        if (scenes == null || scenes.Length == 0)
        {
            Debug.LogError("Warning@SetupGame.Start: Default Scene not specified");
            scenes = new string[] { SceneManager.GetActiveScene().name };
        }
        nextScene = scenes[0];
        var now = DateTime.Now;
        // Month and day are not zero-padded, unlike the yyyy-MM-dd version label.
        var dateStamp = string.Format("{0}-{1}-{2}", now.Year, now.Month, now.Day);
        string file = Path.Combine(Application.persistentDataPath, "BelviRen_" + dateStamp + ".txt");
        Logger.target(file);
        if (File.Exists(file))
            Logger.log(true);
        Logger.log("Log started.", true);

        if (progressRect == null)
            progressRect = progress.transform as RectTransform;
        // The full width is read from the layout before the bar shrinks to zero, and
        // RenderLoadProgress scales it by progressValue.
        progressMax = progressRect.rect.width;
        progressRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 0);
        progress.color = progressColorLoading;

        loaders.Add("Title", null);

        StartCoroutine("RenderLoadProgress");
    }

    private void Update()
    {
        // GetKey holds true on every frame the key is down, so the number keys reapply their
        // choice each frame; F1 and Space act only on release.
        if (Input.GetKey(KeyCode.Escape))
        {
            Application.Quit();
            return;
        }

        if (Input.GetKey(KeyCode.Alpha0) || Input.GetKey(KeyCode.Keypad0))
        {
            // Key 0 targets scenes[0] without a display name and copies this object's portName
            // into the settings; it also requires a second scene entry.
            if (scenes.Length > 1 && scenes[1].Length > 0)
            {
                BelviRen.Settings.portName = portName;
                SetNextScene(scenes[0]);
            }
        }
        else if (Input.GetKey(KeyCode.Alpha1) || Input.GetKey(KeyCode.Keypad1))
        {
            // Key 1 sets an empty port name and labels the default scene Manual; keys 2 and 3 set
            // it null and load their scene at once.
            BelviRen.Settings.portName = "";
            SetNextScene(scenes[0], "Manual");
        }
        else if (Input.GetKey(KeyCode.Alpha2) || Input.GetKey(KeyCode.Keypad2))
        {
            if (scenes.Length > 1 && scenes[1].Length > 0)
            {
                BelviRen.Settings.portName = null;
                SwitchScene(scenes[1]);
            }
        }
        else if (Input.GetKey(KeyCode.Alpha3) || Input.GetKey(KeyCode.Keypad3))
        {
            if (scenes.Length > 2 && scenes[2].Length > 0)
            {
                BelviRen.Settings.portName = null;
                SwitchScene(scenes[2]);
            }
        }
        else if (Input.GetKeyUp(KeyCode.F1)) {
            instructionLabel.gameObject.SetActive(!instructionLabel.gameObject.activeSelf);
        }
        else if (!Input.GetKey(KeyCode.F1) && Input.GetKeyUp(KeyCode.Space))
        {
            SwitchScene(nextScene);
        }
    }

    /// <summary>
    /// Loads the scene by name; both the coroutine and the key handlers go through here.
    /// </summary>
    void SwitchScene(string scene)
    {
        Debug.Log("Switching to Scene: " + scene);
        SceneManager.LoadScene(scene);
    }
}
