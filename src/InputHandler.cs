/*
 * Maps single key releases to actions on the assigned Bouppeteer. Because it is an else-if chain,
 * at most one action runs per frame, in the order listed.
 */
using BelviRen;
using UnityEngine;
using UnityEngine.SceneManagement;

public class InputHandler : MonoBehaviour
{
    public Bouppeteer bouppeteer = null;
    void Update()
    {
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            Application.Quit();
        }
        else if (Input.GetKeyUp(KeyCode.Space))
        {
            bouppeteer.ToggleRecorder();   
        } 
        else if(bouppeteer != null && Input.GetKeyUp(KeyCode.Tab))
        {
            bouppeteer.ToggleDetails();
            bouppeteer.ToggleArea();
        }
        else if(Input.GetKeyUp(KeyCode.Return))
        {
            bouppeteer.Reset();
        }
        else if(Input.GetKeyUp(KeyCode.Backspace))
        {
            bouppeteer.RemoveLast();
        }
        else if(Input.GetKeyUp(KeyCode.F1))
        {
            bouppeteer.ToggleHelp();
        }
        else if(Input.GetKeyUp(KeyCode.Pause))
        {
            // Clears the stored port name to an empty string and then calls bouppeteer's Awake
            // again directly.
            Settings.portName = "";
            bouppeteer.Awake();
        }
    }
}
