/*
 * Finds a serial port, opens it, asks the attached device for its slot values and shows them in a
 * UI grid, then loads another scene. Start schedules FindConnection, which refreshes the port
 * dropdown and, once two or more ports are listed, lets ActionConnect open the last name in the
 * list. The button handlers then send a request and parse the framed reply in Check, close the
 * port, or load a scene. A separate group of static members probes ports one step per call,
 * through a shared SerialPort, port index and round counter.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public class DeviceProbe2 : MonoBehaviour
{
    public Scaler scaler;
    public Dropdown outputPort;
    public Text outputSize;
    public Text outputError;
    public GridLayoutGroup outputGrid;


    public Button buttonRefresh, buttonOpen, buttonClose, buttonUpdate, buttonPlay;
    public Font itemFont;

    /// <summary>
    /// Read and write timeout in milliseconds, applied to sp only when ActionConnect first creates
    /// it.
    /// </summary>
    public int timeout = 100;

    /// <summary>
    /// Port used by the instance methods; created once in ActionConnect and reused, so closing and
    /// reopening work on the same object.
    /// </summary>
    private SerialPort sp = null;
    /// <summary>
    /// Port count logged last; starting at -1 makes the first non-quiet GetPortNames call log, and
    /// later calls log only when the count changes.
    /// </summary>
    private static int lastDetected = -1;
    /// <summary>
    /// Probe state kept across FindResponsive calls: the port, the index into portNames being
    /// tried, and the request rounds sent to it; a match sets atemptsSent to -1.
    /// </summary>
    public static SerialPort atemptSerialPort = null;
    private static int atemptPortNumber = -1;
    public static int atemptsSent = 0;

    public Setup setupScript;

    private bool bluetooth = false;

    public bool Bluetooth { get { return bluetooth; } }

    private int count;

    public int rate { get { return sp != null ? sp.BaudRate : -1; } }

    public int Count { get { return count; } }
    /// <summary>
    /// Filled by Check with one value per slot; zeroed when an I/O error closes the port.
    /// </summary>
    private int[] slots;

    public int[] Slots { get { return slots; } }

    public string port { get { return sp != null ? sp.PortName : ""; } }

    /// <summary>
    /// Port list cache written by GetPortNames and read by ActionConnect and FindResponsive; null
    /// until GetPortNames first runs.
    /// </summary>
    private static string[] portNames = null;

    public void UpdateList()
    {
        outputError.text = "";
        // The dropdown's own list is cleared in place, refilled and assigned back.
        List<Dropdown.OptionData> options = outputPort.options;
        options.Clear();
        string[] names = GetPortNames(true);
        if (names.Length < 0)
        {
            outputPort.interactable = false;
            buttonOpen.interactable = false;
            buttonPlay.interactable = false;
            buttonPlay.gameObject.GetComponent<Image>().color = Color.black;
        }
        else {
            buttonPlay.gameObject.GetComponent<Image>().color = Color.white;
            foreach (string pn in names)
            {
                options.Add(new Dropdown.OptionData(pn));
            }
        }
        outputPort.options = options;
        if (names.Length > 1)
            Debug.Log("CONNECTEDDDD");
    }

    public void Awake()
    {
    }

    private void Start()
    {
        // Invoked by name after 2 seconds, then every 2.5 seconds, until a successful
        // ActionConnect cancels it.
        InvokeRepeating("FindConnection", 2f, 2.5f);
    }
    public void FindConnection() {
        UpdateList();
        // Fetches the list again instead of reusing UpdateList's; e.g. names {COM1, COM3} make
        // ActionConnect open COM3.
        if (GetPortNames(true).Length > 1)
            ActionConnect();
    }

    /// <summary>
    /// Replaces the shared portNames cache with the system's names and returns that same array;
    /// with quiet false, logs the count and each name when the count differs from lastDetected.
    /// </summary>
    public static string[] GetPortNames(bool quiet = false)
    {
        var uniqueName = "";
        portNames = SerialPort.GetPortNames();
        uniqueName = $"this device";

        if (!quiet && portNames.Length != lastDetected)
        {
            lastDetected = portNames.Length;
            Debug.Log($"Found {lastDetected} serial port(s) in {uniqueName}");
            foreach (string portName in portNames)
                Debug.Log($"{portName}");
        }
        return portNames;
    }

    /// <summary>
    /// Advances a port probe by one step per call and returns the name of a port that answered, or
    /// null. The first calls fill portNames and create the probe port; later calls either move to
    /// the next port or send requests and try to read a framed reply. Exceptions are logged and
    /// give null, so the caller just calls again.
    /// </summary>
    public static string FindResponsive()
    {
        try
        {
            // An empty cache is refilled, but this call still returns; probing starts on the next
            // call.
            if (portNames == null || portNames.Length == 0)
            {
                portNames = GetPortNames(true);
                return null;
            }
            if (atemptSerialPort == null)
            {
                // Created with no port name; the next call finds it closed and, since the index
                // starts at -1, opens portNames[0].
                atemptSerialPort = new SerialPort();
                atemptSerialPort.WriteTimeout = 50;
                atemptSerialPort.ReadTimeout = 50;
                return null;
            }

            // A closed port or more than four unanswered rounds moves on; e.g. with 3 ports and
            // index 2, the increment gives 3, which wraps to 0.
            if (!atemptSerialPort.IsOpen || atemptsSent > 4)
            {
                if (++atemptPortNumber >= portNames.Length)
                    atemptPortNumber = 0;
                atemptsSent = 0;

                // Closed before renaming, since SerialPort refuses a PortName change while open.
                atemptSerialPort.Close();
                atemptSerialPort.PortName = portNames[atemptPortNumber];
                atemptSerialPort.Open();
            }
            else
            {
                atemptsSent++;
                // Six sends alternate two text forms, each ending in a newline because hexadecimal
                // stays false.
                StaticWrite("AF");
                StaticWrite("0xAF");
                StaticWrite("AF");
                StaticWrite("0xAF");
                StaticWrite("AF");
                StaticWrite("0xAF");
                // A match closes the port and sets the counter to -1 before returning the name, so
                // the next call finds the port closed and moves to the following one.
                if (atemptsSent > 0 && StaticRead())
                {
                    atemptSerialPort.Close();
                    atemptsSent = -1;

                    return atemptSerialPort.PortName;
                }
            }
        }
        catch (TimeoutException e)
        {
            Debug.Log(e.Message);
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }
        return null;
    }

    /// <summary>
    /// Opens the probe port if needed; with hexadecimal set, msg must be space-separated hex bytes,
    /// e.g. "0A 10" sends bytes 10 and 16, otherwise msg is sent as text plus a newline.
    /// </summary>
    private static void StaticWrite(string msg, bool hexadecimal = false)
    {
        if (atemptSerialPort == null)
            return;
        if (!atemptSerialPort.IsOpen)
            atemptSerialPort.Open();
        if (hexadecimal)
        {
            byte[] messageData = (msg.Split(' ').Select(str => Convert.ToByte(str, 16)).ToArray());
            atemptSerialPort.Write(messageData, 0, messageData.Length);
        }
        else
        {
            atemptSerialPort.Write(msg + '\n');
        }
    }
    private void WriteBT(string msg, bool hexadecimal = false)
    {
    }
    /// <summary>
    /// Accepts the 254 marker and a count in either order in the first two bytes: 254, 3 and 3, 254
    /// both give true, while 3, 7 gives false. ReadByte returns -1 at end of stream, which the
    /// count check rejects; timeouts pass up to FindResponsive.
    /// </summary>
    private static bool StaticRead()
    {
        int marker = -1;
        marker = atemptSerialPort.ReadByte();
        int slotCount = -1;
        if (marker == 254)
            slotCount = atemptSerialPort.ReadByte();
        else
        {
            slotCount = marker;
            marker = atemptSerialPort.ReadByte();
        }
        return marker == 254 && slotCount >= 0;
    }
    /// <summary>
    /// Only closes the port; the probe state stays, so a later FindResponsive call moves to the
    /// next port and opens it.
    /// </summary>
    public static void StopFinding()
    {
        if (atemptSerialPort != null)
            atemptSerialPort.Close();
    }

    /// <summary>
    /// Marks a bad start or end byte in Check, which is only logged and leaves the port open.
    /// </summary>
    public class UnexpectedException : Exception
    {
        public UnexpectedException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads one reply frame from sp into slots and the grid: 254, count, one byte per slot, 255;
    /// or count first and 254 second, which sets the Bluetooth flag. E.g. bytes 254, 2, 10, 20, 255
    /// give count 2, slots {10, 20} and labels "10" and "20". A timeout does nothing; any error
    /// other than a bad marker zeroes the slots and closes the port.
    /// </summary>
    private void Check()
    {
        try
        {
                if (sp == null)
                    return;
            if (!sp.IsOpen)
                sp.Open();
            // Set when the count precedes 254, and copied to bluetooth only after the whole frame
            // reads well.
            bool isBlue = false;
            int read = -1;
            read = sp.ReadByte();

            if (read >= 0)
            {
                if (read == 254)
                {
                    count = sp.ReadByte();
                    // In the 254-first form a zero count clears the grid but parsing goes on, so
                    // the 255 end byte is still read below.
                    if (count == 0)
                    {
                        outputSize.text = count.ToString();
                        ClearGrid();
                        slots = new int[0];
                    }
                }
                else
                {
                    isBlue = true;
                    count = read;

                    // In the count-first form a zero count returns at once, before reading any 254
                    // or 255 byte.
                    if (count == 0)
                    {
                        outputSize.text = count.ToString();
                        ClearGrid();
                        slots = new int[0];
                        return;
                    }
                    read = sp.ReadByte();
                }


                if (read != 254)
                    throw new UnexpectedException($"Bad Start: {read} is not 254");

                slots = new int[count];

                outputSize.text = count.ToString();

                //prepare output grid for response
                int max = count;
                // Walks the larger of the child count and the new count, reusing labels, creating
                // missing ones and hiding extras; e.g. 5 children and count 3 leave children 3 and
                // 4 inactive.
                if (outputGrid.transform.childCount > count)
                    max = outputGrid.transform.childCount;
                for (int i = 0; i < max; i++)
                {
                    Transform child = null;
                    if (i < outputGrid.transform.childCount)
                        child = outputGrid.transform.GetChild(i);
                    if (child == null)
                    {
                        GameObject go = new GameObject("g");
                        Text txt = go.AddComponent<Text>();
                        txt.font = itemFont;
                        txt.color = Color.white;
                        txt.fontSize = scaler.ScaleValue(96);
                        txt.alignment = TextAnchor.MiddleCenter;
                        txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                        txt.verticalOverflow = VerticalWrapMode.Overflow;
                        go.transform.SetParent(outputGrid.transform);
                        child = go.transform;
                    }
                    if (i >= count)
                        child.gameObject.SetActive(false);
                    else
                        child.gameObject.SetActive(true);
                }

                for (int i = 0; i < count; i++)
                {
                    // GetChild(i) is valid because the loop above made at least count children.
                    slots[i] = sp.ReadByte();
                    outputGrid.transform.GetChild(i).GetComponent<Text>().text = slots[i].ToString();
                }
                read = sp.ReadByte();
                if (read != 255)
                    throw new UnexpectedException($"Bad End: {read} is not 255");
                if (bluetooth != isBlue)
                    bluetooth = isBlue;
            }
        }
        catch (TimeoutException)
        {
            //Continue whithout any action
        }
        catch (UnexpectedException e)
        {
            Debug.LogError($"{e.GetType().Name}@DeviceProbe2: {e.Message}");
            return;
        }
        catch (Exception e)
        {
            // After this, sp is closed, and the next Check or Write reopens it.
            string error = $"{e.GetType().Name}@DeviceProbe2: {e.Message}";
            if (slots != null)
                for (int i = 0; i < slots.Length; i++)
                    slots[i] = 0;

            sp.Close();
            Debug.LogError(error);
        }
    }

    /// <summary>
    /// Writes to sp, opening it if closed, in the same two formats as StaticWrite; timeouts are
    /// ignored and other errors logged.
    /// </summary>
    private void Write(string msg, bool hexadecimal = false)
    {
        try
        {
            if (sp == null)
                return;
            if (!sp.IsOpen)
                sp.Open();
            if (hexadecimal)
            {
                byte[] messageData = (msg.Split(' ').Select(str => Convert.ToByte(str, 16)).ToArray());
                sp.Write(messageData, 0, messageData.Length);
            }
            else
            {
                sp.Write(msg + '\n');
            }
        }
        catch (TimeoutException)
        {
        }
        catch (Exception e)
        {
            Debug.LogError($"{e.GetType().Name}@DeviceProbe2: {e.Message}");
        }
    }

    /// <summary>
    /// Deactivates and records each label, detaches them all, then destroys them. Destroy only
    /// takes effect at the end of the frame, so detaching first drops childCount to 0 at once, and
    /// Check's label loop in the same frame builds fresh labels.
    /// </summary>
    private void ClearGrid()
    {
        int count = outputGrid.transform.childCount;
        GameObject[] destroyList = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            Transform child = outputGrid.transform.GetChild(i);
            child.gameObject.SetActive(false);
            destroyList[i] = child.gameObject;
        }
        outputGrid.transform.DetachChildren();
        for (int i = 0; i < count; i++)
        {
            Destroy(destroyList[i]);
        }
    }

    /// <summary>
    /// Creates sp on first use with 8 data bits, no parity, one stop bit and the timeout field,
    /// then opens the last entry of portNames. With portNames null or empty, the indexing throws
    /// into the general catch, which logs it.
    /// </summary>
    public void ActionConnect()
    {
        if (sp == null)
        {
            sp = new SerialPort();
            sp.Parity = Parity.None;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.WriteTimeout = timeout;
            sp.ReadTimeout = timeout;
        }
        try
        {
            outputError.text = "";
            sp.PortName = portNames[portNames.Length-1];
            Debug.Log("Connecting to: " + sp.PortName);
            // The name is stored in the shared settings before opening, and again once the port is
            // open.
            BelviRen.Settings.portName = sp.PortName;
            sp.Open();
            Debug.Log("Conected to" + sp.PortName);
            if (sp.IsOpen)
            {
                // On success, port choice and refresh are locked, Open is swapped for Close, and
                // update and play are enabled.
                outputPort.interactable = false;
                buttonRefresh.interactable = false;
                buttonOpen.gameObject.SetActive(false);
                buttonClose.gameObject.SetActive(true);
                buttonUpdate.interactable = true;
                buttonPlay.interactable = true;
                outputError.text = "Open";
                Debug.Log("Open");
                BelviRen.Settings.portName = sp.PortName;
                // Connected: the search stops, so it neither renames the open port nor opens it again
                // once the user closes it.
                CancelInvoke("FindConnection");
            }
            else
            {
                outputError.text = "Closed";
                Debug.Log("Closed");
            }

        }
        catch (TimeoutException)
        {
            Debug.LogError($"Timeout, try again...");
        }
        catch (Exception e)
        {
            Debug.LogError($"{e.GetType().Name}@SerialListener2.Open: {e.Message}");
        }
    }

    /// <summary>
    /// Undoes ActionConnect's UI changes, clears the grid, and closes sp while keeping the object
    /// for reuse; if a connection had succeeded, FindConnection stays cancelled.
    /// </summary>
    public void ActionClose()
    {
        outputPort.interactable = true;
        buttonRefresh.interactable = true;
        outputSize.text = "???";
        outputError.text = "Closing";
        Debug.Log("Closing");
        ClearGrid();
        if (sp != null)
            sp.Close();
        buttonOpen.gameObject.SetActive(true);
        buttonClose.gameObject.SetActive(false);
        buttonUpdate.interactable = false;
        buttonPlay.interactable = false;
    } 

    public void ActionUpdate()
    {
        if (sp != null)
        {
            Debug.Log("Isto faz isto ");
            // The request goes out twice: as a raw hex byte, then as text plus a newline; Check
            // then reads the reply, and returns at once when sp is null.
            Write("AF", true);
            Write("0xAF");
        }
        Check();
    }

    public void ActionConnectBT()
    {
    }
    
    public void ActionPlay(string scene)
    {
        // The port is closed before the scene changes, so it is not left open.
        if (sp != null && sp.IsOpen)
            sp.Close();
        Debug.Log("Switching to Scene: " + scene);
        SceneManager.LoadScene(scene);
    }
}
