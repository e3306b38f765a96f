/*
 * Reads framed byte packets from a serial port and shows each value in a grid of UI Text cells.
 * GetPortNames fills a static port list. ActionConnect opens the port picked by the dropdown index
 * in that list and enables the other buttons. ActionUpdate sends a request byte, then Check reads
 * one frame and refreshes `slots`, the grid and the size label. Check accepts two frame layouts:
 * 0xFE, count, values, 0xFF; or count, 0xFE, values, 0xFF, and the second sets `Bluetooth`.
 * ActionClose resets the UI, and ActionPlay closes the port and passes its name on before loading
 * another scene.
 */
using System;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class DeviceProbe : MonoBehaviour
{
    /// <summary>
    /// Seconds; the shown code only uses it to derive the read and write timeouts in ActionConnect.
    /// </summary>
    public float interval = 0.1f;

    public Dropdown outputPort;
    public Text outputRate;
    public Text outputSize;
    public Text outputError;
    public GridLayoutGroup outputGrid;

    public Button buttonOpen, buttonClose, buttonUpdate, buttonPlay;

    public Font itemFont;

    /// <summary>
    /// Created on the first ActionConnect and reused afterwards; while it is null, Check and Write
    /// return at once.
    /// </summary>
    private SerialPort sp = null;

    private bool bluetooth = false;
    public bool Bluetooth { get { return bluetooth; } }

    /// <summary>
    /// Reports -1 until a port object exists, and after that whatever baud rate the port carries.
    /// </summary>
    public int rate { get { return sp != null ? sp.BaudRate : -1; } }

    public int Count { get { return count; } }

    public int[] Slots { get { return slots; } }

    public string port { get { return sp != null ? sp.PortName : ""; } }

    public class UnexpectedException : Exception { public UnexpectedException(string message) : base(message) { } }

    private int count = 0;
    private int[] slots = { };
    /// <summary>
    /// Starts at -1, so the first non-quiet call logs even when zero ports are found.
    /// </summary>
    private static int lastDetected = -1;
    /// <summary>
    /// Refreshes the shared port cache on every call. It logs the list only when the count differs
    /// from the last logged count, so repeated polling stays quiet. A quiet call neither logs nor
    /// updates that count.
    /// </summary>
    public static string[] GetPortNames(bool quiet = false)
    {
        string message = "";

        portNames = System.IO.Ports.SerialPort.GetPortNames();

        message = "this device";

        if (!quiet && portNames.Length != lastDetected)
        {
            lastDetected = portNames.Length;
            Debug.Log("Found " + lastDetected + " serial port(s) in " + message);
            foreach (var port in portNames)
            {
                Debug.Log(port);
            }
        }

        return portNames;
    }

    /// <summary>
    /// Static, so all instances share it. ActionConnect indexes it by dropdown position, and it
    /// stays null until GetPortNames has run.
    /// </summary>
    private static string[] portNames;

    private void Check()
    {
        // A TimeoutException means no byte arrived within ReadTimeout; it is swallowed, leaving
        // `slots` and the grid as they were.
        try
        {
            if (sp == null) return;

            if (!sp.IsOpen)
                sp.Open();

            bool currentBluetooth = false;

            int msg;

            msg = sp.ReadByte();

            if (msg >= 0)
            {
                if (msg == 0xfe)
                {
                    // In this layout a count of 0 clears the grid but does not return. `msg` is
                    // still 0xFE, so the start check passes and the trailing 0xFF is still read.
                    count = sp.ReadByte();
                    if (count == 0)
                    {
                        outputSize.text = count.ToString();
                        ClearGrid();
                        slots = new int[0];
                    }
                }
                else
                {
                    // A first byte other than 0xFE is taken as the count, so a count of 254 cannot
                    // be sent in this layout. A zero count returns before any start or end marker
                    // is read.
                    currentBluetooth = true;
                    count = msg;
                    if (count == 0)
                    {
                        outputSize.text = count.ToString();
                        ClearGrid();
                        slots = new int[0];
                        return;
                    }
                    msg = sp.ReadByte();
                }

                if (msg != 0xfe)
                    throw new UnexpectedException("Bad Start: " + msg.ToString() + " is not 254");

                slots = new int[count];

                outputSize.text = count.ToString();

                int max = count;

                // The loop covers the larger of count and the existing cells. With count 3 and 5
                // cells, cells 3 and 4 are hidden; with count 5 and 3 cells, two new cells are
                // created.
                if (outputGrid.transform.childCount > count)
                    max = outputGrid.transform.childCount;

                for (int j = 0; j < max; j++)
                {
                    Transform child = null;

                    if (j < outputGrid.transform.childCount)
                        child = outputGrid.transform.GetChild(j);

                    if (child == null)
                    {
                        GameObject itemObject = new GameObject("f");
                        Text item = itemObject.AddComponent<Text>();
                        item.font = itemFont;
                        item.color = Color.white;
                        item.fontSize = 96;
                        item.alignment = TextAnchor.MiddleCenter;
                        item.horizontalOverflow = HorizontalWrapMode.Overflow;
                        item.verticalOverflow = VerticalWrapMode.Overflow;

                        itemObject.transform.SetParent(outputGrid.transform);
                        child = itemObject.transform;
                    }

                    if (j >= count)
                        child.gameObject.SetActive(false);
                    else
                        child.gameObject.SetActive(true);
                }
                for (int i = 0; i < count; i++)
                {
                    // Values are read in frame order into cell i; the loop above ensures at least
                    // `count` cells exist.
                    slots[i] = sp.ReadByte();
                    outputGrid.transform.GetChild(i).GetComponent<Text>().text = slots[i].ToString();
                }

                msg = sp.ReadByte();
                if (msg != 0xff)
                    throw new UnexpectedException("Bad End: " + msg.ToString() + " is not 255");

                // The layout flag is stored only after the end marker has been checked, so a frame
                // that fails midway leaves it unchanged.
                if (bluetooth != currentBluetooth)
                {
                    bluetooth = currentBluetooth;
                }
            }
        }
        catch (System.TimeoutException) { }
        catch (UnexpectedException exc)
        {
            // Framing errors are shown but leave the port open, so the next Check resynchronises
            // on the following bytes.
            string error = string.Format("{0}@DeviceProbe: {1}", exc.GetType().Name, exc.Message);

            outputError.text = error;
        }
        catch (Exception exc)
        {
            string error = string.Format("{0}@DeviceProbe: {1}", exc.GetType().Name, exc.Message);
            outputError.text = error;
            // Any other failure zeroes the values and closes the port; the next Check or Write
            // reopens it.
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = 0;
            }
            sp.Close();
        }
    }

    /// <summary>
    /// Opens the port on demand. In hexadecimal mode it sends raw bytes; otherwise it sends the
    /// text followed by a newline.
    /// </summary>
    private void Write(string msg, bool hexadecimal = false)
    {
        try
        {
            if (sp == null) return;

            if (!sp.IsOpen)
                sp.Open();

            if (hexadecimal)
            {
                // Each space-separated token is parsed as base 16, so "AF" yields the single byte
                // 0xAF and "01 FF" yields two bytes.
                byte[] formatted = msg.Split(' ').Select(str => Convert.ToByte(str, 16)).ToArray();
                sp.Write(formatted, 0, formatted.Length);
            }
            else
            {
                sp.Write(msg + "\n");
            }
        }
        catch (TimeoutException) { }
        catch (Exception exc)
        {
            string error = string.Format("{0}@DeviceProbe: {1}", exc.GetType().Name, exc.Message);

            outputError.text = error;
        }
    }

    private void WriteBT(string msg, bool hexadecimal = false)
    {
    }

    /// <summary>
    /// Children are gathered first because detaching changes the indexing. They are hidden because
    /// Destroy only takes effect later in the frame.
    /// </summary>
    private void ClearGrid()
    {
        int childCount = outputGrid.transform.childCount;
        GameObject[] children = new GameObject[childCount];

        for (int i = 0; i < childCount; i++)
        {
            var child = outputGrid.transform.GetChild(i);
            child.gameObject.SetActive(false);
            children[i] = child.gameObject;
        }

        // Detaching sets childCount to 0 at once, so a following Check builds fresh cells instead
        // of reusing ones about to be destroyed.
        outputGrid.transform.DetachChildren();

        for (int i = 0; i < childCount; i++)
        {
            Destroy(children[i]);
        }

    }

    /// <summary>
    /// The port object and its 8N1 framing are set up once; a later call closes an open port and
    /// reopens it with the current selection.
    /// </summary>
    public void ActionConnect()
    {
        if (sp == null)
        {
            sp = new SerialPort();
            sp.Parity = Parity.None;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            // SerialPort timeouts are in milliseconds: half the interval, 50 ms for 0.1 s.
            int span = Mathf.CeilToInt(interval * 1000 / 2);
            sp.WriteTimeout = span;
            sp.ReadTimeout = span;
        }
        else if (sp.IsOpen)
            sp.Close();

        try
        {
            // Relies on GetPortNames having filled the cache; with no ports it reports this and
            // leaves the buttons as they were.
            if (portNames == null || portNames.Length == 0)
            {
                string message = "No Serial Ports detected";
                message += " in this device.";
                outputError.text = message;
                return;
            }
            // The dropdown entries must be in the same order as the cached port names.
            sp.PortName = portNames[outputPort.value];

            sp.BaudRate = rate;
            outputRate.text = sp.BaudRate.ToString();
            sp.Open();
        }
        catch (Exception exc)
        {
            string error = string.Format("{0}@SerialListener.Open: {1}", exc.GetType().Name, exc.Message);

            outputError.text = error;
            return;
        }

        // Reached only after a successful Open; a failure returns earlier with the error text.
        outputPort.interactable = false;
        buttonOpen.interactable = false;
        buttonClose.interactable = true;
        buttonUpdate.interactable = true;
        buttonPlay.interactable = true;
        outputError.text = "";
    }

    public void ActionClose()
    {
        outputPort.interactable = true;
        outputRate.text = "???";
        outputSize.text = "???";
        outputError.text = "";

        ClearGrid();

        if (sp != null)
            sp.Close();

        buttonOpen.interactable = true;
        buttonOpen.GetComponentInChildren<Text>().text = "Open";
        buttonClose.interactable = false;
        buttonUpdate.interactable = false;
    }

    /// <summary>
    /// Sends the request both as the raw byte 0xAF and as the text "0xAF" with a newline, then
    /// reads one reply frame.
    /// </summary>
    public void ActionUpdate()
    {
        if (sp != null)
        {
            Write("AF", true);
            Write("0xAF", false);
        }
        Check();
    }

    public void ActionConnectBT()
    {
    }

    /// <summary>
    /// Requires an earlier ActionConnect, since `sp` is dereferenced without a check. The port is
    /// closed so the next scene can open it by the stored name.
    /// </summary>
    public void ActionPlay(string scene)
    {
        sp.Close();

        BelviRen.Settings.portName = sp.PortName;

        Debug.Log("Switching to Scene: " + scene);
        SceneManager.LoadScene(scene);
    }
}
