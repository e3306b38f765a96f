/*
 * Finds and listens to a serial device that reports slot states, and passes the count and slot
 * values to listeners through notify. Explore runs TestPort on each port name, and each probe
 * records its port, or null, in portsVerified. Listen starts the Check coroutine, which keeps one
 * port open, parses each frame into the static count and slots, notifies, and sends the next
 * request. When reads fail, Check reopens the port or rotates to another one. count, slots,
 * checking, bluetooth and abortExploration are static and shared by every instance. Enable,
 * Disable, Listen, Stop, Explore and Abort return at once when CatalogManager.isInternal is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using System.IO.Ports;
using BelviRen;

public class SerialListener2 : BelviRen.InputNotifier {
    /// <summary>
    /// Check throws this for a bad frame start or end. Its handler discards the buffers but keeps
    /// the port open. The id defaults to -1.
    /// </summary>
    public class UnexpectedException : System.Exception {
        int id { get; set; }
        public UnexpectedException(string message, int which = -1)
            : base(message) {
            id = which;
        }
    }

    /// <summary>
    /// atemptLimit bounds open and read attempts in TestPort and consecutive timeouts in Check.
    /// timeout, in milliseconds, is applied to ports only when it is positive.
    /// </summary>
    public int atemptLimit = 50;
    public int timeout = -1;
    /// <summary>
    /// The number of seconds Check waits between passes.
    /// </summary>
    public static float interval = 1f;

    public override string port { get { if (sp != null) { return sp.PortName; } return "..."; } }
    public int rate { get { if (sp != null) { return sp.BaudRate; } return -1; } }

    /// <summary>
    /// Representa la cantidad de slots que cuenta el dispositivo.
    /// </summary>
    public static int Count { get { return count; } }
    /// <summary>
    /// Contiene el estado actual de los slots del dispositivo.
    /// </summary>
    public static int[] Slots { get { return slots; } }

    private static string[] portNames = null;
    private static int portNumber = 0;
    private static int count = 0;
    private static bool valid = false;
    private static bool checking = false;
    /// <summary>
    /// Check sets this when a frame does not start with 254, and Check never clears it. From then
    /// on, Check sends only the text request.
    /// </summary>
    public static bool bluetooth = false;
    public bool Bluetooth { get { return bluetooth; } }

    private static int[] slots;
    private SerialPort sp;

    private int atemptCount;

    /// <summary>
    /// Gets an entry from each probe that either reads a count (the port) or runs out of read
    /// attempts (null). Probes that only fail to open add nothing.
    /// </summary>
    public List<SerialPort> portsVerified;

    public int portsCount;

    public static bool abortExploration = false;
    public List<Task> explorers;

    /// <summary>
    /// Returns the probed port's name once the loops end, whether or not a count was read. It
    /// returns null only when isInternal is set.
    /// </summary>
    async Task<string> TestPort(string name) {
        if (CatalogManager.isInternal) { return null; }

        if (portsVerified == null) { portsVerified = new List<SerialPort>(); }

        SerialPort port = new SerialPort();
        port.PortName = name;
        port.Parity = Parity.None;
        port.DataBits = 8;
        port.StopBits = StopBits.One;
        port.BaudRate = 9600;
        if (timeout > 0) {
            port.WriteTimeout = timeout;
            port.ReadTimeout = timeout;
        }
        bool header = false;
        bool simple = false;
        int sign = -1;
        int openAttempts = 0;
        int readAttempts = 0;
        // count is the shared static slot count. Resetting it keeps the loops below running until
        // this port answers.
        count = -1;

        while (openAttempts < atemptLimit && readAttempts < atemptLimit && count < 0) {
            if (abortExploration) { break; }
            sign = -1;
            // Open failures spend openAttempts. Once it reaches atemptLimit, the outer loop also
            // ends.
            while (!port.IsOpen && openAttempts < atemptLimit) {
                if (abortExploration) { break; }
                try {
                    port.Open();
                    UnityEngine.Debug.Log("Tried opening");
                } catch (System.Exception ex) {
                    port.Close();
                    string message = $"{ex.GetType().Name}@SerialListener: {ex.Message}";
                    UnityEngine.Debug.LogWarning(message);
                    Logger.log(message);
                }
                openAttempts++;
            }
            if (!port.IsOpen) { continue; }

            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            while (port.IsOpen && readAttempts < atemptLimit && count < 0) {
                if (abortExploration) { break; }
                try {
                    sign = -1;
                    if (header) {
                        if (simple) {
                            Write("0xAF", false, port);
                        } else {
                            Write("AF", true, port);
                        }
                    } else {
                        Write("0xAF", false, port);
                        Write("AF", true, port);
                    }
                    // A first byte of 254 is followed by the count byte. Any other first byte is
                    // itself the count. For example, 254 then 6 gives 6, and a first byte of 4
                    // gives 4.
                    sign = port.ReadByte();
                    header = true;
                    if (sign == 254) {
                        simple = false;
                        count = port.ReadByte();
                    } else {
                        simple = true;
                        count = sign;
                    }

                    // The answering port is recorded and notified with its count but no slots.
                    if (port.IsOpen && count >= 0) {
                        lock (portsVerified) {
                            portsVerified.Add(port);
                            notify(count, null, null);
                        }
                    }
                    // This line is reached only when the reads return. A timeout skips it and
                    // leaves the port open for another request. Any other error closes the port,
                    // so the outer loop reopens it and spends an open attempt.
                    port.Close();

                } catch (System.TimeoutException) {
                    readAttempts++;
                } catch (System.Exception ex) {
                    string message = $"{ex.GetType().Name}@TestPort.Check: {ex.Message}";
                    UnityEngine.Debug.LogWarning(message);
                    Logger.log(message);

                    port.Close();
                    readAttempts++;
                }
                // When read attempts run out, a null entry is recorded and listeners are notified
                // with count still below zero.
                if (readAttempts >= atemptLimit) {
                    lock (portsVerified) {
                        portsVerified.Add(null);
                        notify(count, null, null);
                    }
                }
            }
        }
        if (port != null) {
            port.Close();
            return port.PortName;
        }
        return null;
    }

    public async void Explore(int timeout = -1, int atempts = -1) {
        if (CatalogManager.isInternal) { return; }

        // Each parameter overrides its field only when it is positive.
        if (timeout > 0) { this.timeout = timeout; }
        if (atempts > 0) { atemptLimit = atempts; }

        portNames = DeviceProbe2.GetPortNames();
        portsCount = portNames.Length;

        if (portsVerified == null) {
            portsVerified = new List<SerialPort>();
        } else {
            portsVerified.Clear();
        }

        if (explorers == null) {
            explorers = new List<Task>();
        } else {
            // On a repeat call, this stops the previous probes, waits for them and closes their
            // verified ports.
            Abort();
        }
        // Reset after the Abort above, which sets it, so that this exploration probes its ports.
        abortExploration = false;

        foreach (string portName in portNames) {
            if (abortExploration) { break; }
            // TestPort contains no await, so each call probes its port to completion before the
            // next call starts. The loop below only awaits tasks that have already finished.
            Task<string> exploring = TestPort(portName);
            explorers.Add(exploring);
        }

        foreach (Task<string> explorer in explorers) {
            if (explorer == null) { continue; }
            if (abortExploration) { break; }
            await explorer;
        }
    }

    public void Abort() {
        if (CatalogManager.isInternal) { return; }

        abortExploration = true;
        if (explorers != null) {
            bool waiting = true;
            List<Task> removeMe = new List<Task>();
            while (waiting) {
                waiting = false;
                for (int i = 0; i < explorers.Count; i++) {
                    if (explorers[i] == null) { waiting = true; } else if (!removeMe.Contains(explorers[i])) {
                        removeMe.Add(explorers[i]);
                    }
                }
            }
            // Blocks the calling thread until every collected probe has finished, then empties the
            // list.
            Task.WaitAll(removeMe.ToArray());
            explorers.Clear();
        }
        // Closes every verified port that is still open, skipping null entries.
        if (portsVerified != null) {
            foreach (SerialPort port in portsVerified) {
                if (port == null) { continue; }
                if (port.IsOpen) {
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    port.Close();
                }
            }
        }
    }

    public void Close() {
        if (sp != null) {
            if (sp.IsOpen) {
                UnityEngine.Debug.Log("Closing");
                sp.Close();
            }
        }
    }

    IEnumerator Check(string portName = null) {
        checking = true;
        if (sp == null) {
            sp = new SerialPort();
            if (portName != null) {
                sp.PortName = portName;
            }
            sp.Parity = Parity.None;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.BaudRate = 9600;
            if (timeout > 0) {
                sp.WriteTimeout = timeout;
                sp.ReadTimeout = timeout;
            }
        }
        // A port that does not open here is left closed, and the loop below opens it again.
        try { if (!sp.IsOpen) { sp.Open(); } } catch (System.Exception) { }
        // A continue skips the wait at the bottom of the loop. So a port closed after an error is
        // retried at once, and a port that has just reopened is read on the same pass.
        while (checking) {
            if (sp.IsOpen) {
                try {
                    int read = -1;
                    UnityEngine.Debug.Log(sp.BytesToRead);
                    read = sp.ReadByte();
                    // valid becomes true on the first byte read. Until then, each request is sent
                    // in both forms.
                    valid = true;
                    if (read >= 0) {
                        atemptCount = 0;
                        // Wired frame: 254, count, count slot bytes, 255. A count of 0 is notified
                        // as an empty board and no slots are read; the board is then polled and
                        // waited for like any other frame.
                        if (read == 254) {
                            count = sp.ReadByte();

                            if (count == 0) {
                                slots = new int[] { }; goto handled;
                            }
                        } else {
                            // In this form the count comes first and 254 follows it. For example,
                            // the bytes 3, 254, a, b, c, 255 give slots [a, b, c]. A wired frame
                            // reaches the check below with read still 254, so it passes.
                            count = read;
                            if (count == 0) {
                                slots = new int[] { }; goto handled;
                            }
                            read = sp.ReadByte();
                            if (!bluetooth) {
                                bluetooth = true;
                            }
                        }
                        if (read != 254) {
                            UnityEngine.Debug.LogWarning("Bad Start: " + read.ToString() + " =/= 254");
                            throw new UnexpectedException("Bad Start: " + read.ToString() + " is not 254");
                        }
                        UnityEngine.Debug.Log(count);
                        slots = new int[count];
                        string msg = "";
                        for (int i = 0; i < count; i++) {
                            slots[i] = sp.ReadByte();
                            msg += (slots[i].ToString() + ",");
                        }
                        // The byte after count slot bytes must be 255. A frame whose length does
                        // not match its count fails here.
                        read = sp.ReadByte();
                        if (read != 255) {
                            UnityEngine.Debug.LogWarning("Bad Size or Wrong End: " + read.ToString() + " =/= 255");
                            throw new UnexpectedException("Bad End: " + read.ToString(), -1);
                        }
                    }
                } catch (System.TimeoutException) {
                    atemptCount++;
                    // The port closes only after more than atemptLimit timeouts in a row; any byte
                    // read resets the count. The else branch below then opens it again.
                    if (atemptCount > atemptLimit) {
                        sp.Close();
                        continue;
                    }
                } catch (UnexpectedException ex) {
                    string message = $"{ex.GetType().Name}@SerialListener2.Check: {ex.Message}";
                    UnityEngine.Debug.LogWarning(message);
                    Logger.log(message);

                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                } catch (System.Exception ex) {
                    // For any other error, the slots are zeroed and listeners get the error
                    // message. The port is then closed and retried without waiting.
                    if (slots != null) {
                        try {
                            for (int i = 0; i < slots.Length; i++) {
                                slots[i] = 0;
                            }
                        } catch {
                            slots = new int[count];
                        }
                        notify(count, null, ex.Message);
                    }
                    string message = $"{ex.GetType().Name}@SerialListener2.Check: {ex.Message}";
                    UnityEngine.Debug.LogWarning(message);
                    Logger.log(message);

                    sp.Close();
                    continue;
                }
                // This label is reached after a good frame, an empty board, a timeout under the
                // limit or a bad frame. In the last two cases, listeners receive the previous or
                // partly filled slots.
                handled:
                try {
                    notify(count, slots, null);
                } catch (System.Exception error) {
                    notify(0, null, error.Message);
                }

                // Before any byte has been read, both requests are sent. After that, the bluetooth
                // form gets the text line "0xAF" and the wired form gets the single byte 0xAF.
                if (!valid) {
                    Write("AF", true);
                    Write("0xAF", false);
                } else {
                    if (bluetooth) {
                        Write("0xAF", false);
                    } else {
                        Write("AF", true);
                    }
                }
            } else {
                UnityEngine.Debug.Log("Trying opening again " + portName);
                // With no port name given, Settings.portName is used when set. Otherwise the port
                // list is rotated, wrapping to 0. Because portNumber starts at 0, the first
                // rotation opens index 1, and with 3 ports index 2 is followed by 0.
                if (portName == null) {
                    try {
                        if (Settings.portName == null) {

                            portNames = DeviceProbe2.GetPortNames(false);
                            if (portNames == null || portNames.Length == 0) {

                                string message = $"@SerialListener2.Check: No Serial Ports Available";
                                Logger.log(message);

                                // With no ports, listeners get count 0 and a message, sp stays
                                // closed, and the search is retried after the wait.
                                notify(0, null, "No Serial Ports Available");
                            } else {
                                sp.Close();
                                if (Settings.portName != null) {
                                    portNumber = new List<string>(portNames).IndexOf(Settings.portName);
                                } else {
                                    portNumber++;
                                    if (portNumber >= portNames.Length) {
                                        portNumber = 0;
                                    }
                                    sp.PortName = portNames[portNumber];
                                }
                                sp.Open();
                            }
                        } else {
                            sp.PortName = Settings.portName;
                            sp.Open();
                        }
                    } catch (System.Exception ex) {
                        string message = $"{ex.GetType().Name}@SerialListener2.Check: {ex.Message}";
                        UnityEngine.Debug.LogWarning(message);
                        Logger.log(message);

                        sp.Close();
                        valid = false;
                    }
                } else {
                    // A port name passed to Check is reopened directly. On success, the port is
                    // read without waiting.
                    try {
                        sp.Open();
                        continue;
                    } catch (System.Exception ex) {
                        string message = $"{ex.GetType().Name}@SerialListener2.Check: {ex.Message}";
                        UnityEngine.Debug.LogWarning(message);
                        Logger.log(message);

                        sp.Close();
                    }
                }
            }
            // A port that failed to open waits here too, and is tried again an interval later.
            yield return new UnityEngine.WaitForSeconds(interval);
        }
        checking = false;
        yield return null;
    }

    /// <summary>
    /// checking is static, so only one Check runs across all instances. A second call while it runs
    /// does nothing.
    /// </summary>
    public void Listen(string portName = null) {
        if (CatalogManager.isInternal) { return; }

        if (!gameObject.activeSelf) { return; }
        if (!checking) { StartCoroutine(Check(portName)); }
    }

    public void Stop() {
        if (CatalogManager.isInternal) { return; }
        // Check exits at its next loop test, after the current wait, and leaves sp open. Close is
        // what closes sp.
        checking = false;
    }

    /// <summary>
    /// Writes to overport when it is given and to sp otherwise, opening the port first. An open
    /// failure propagates to the caller. Hex mode sends space-separated hex bytes, and text mode
    /// appends a newline. Timeouts are rethrown so that TestPort and Check count them, while other
    /// errors are only logged.
    /// </summary>
    private void Write(string msg, bool hexadecimal = false, SerialPort overport = null) {
        SerialPort current = sp;
        if (overport == null) {
            if (sp == null) { return; }
            if (!sp.IsOpen) { sp.Open(); }
        } else {
            current = overport;
            if (!overport.IsOpen) { overport.Open(); }
        }
        try {
            if (hexadecimal) {
                byte[] buf = msg.Split(' ').Select(s => System.Convert.ToByte(s, 16)).ToArray();
                current.Write(buf, 0, buf.Length);
            } else {
                current.Write(msg + "\n");
            }
        } catch (System.TimeoutException) {
            throw new System.TimeoutException();
        } catch (System.Exception ex) {
            string message = $"{ex.GetType().Name}@SerialListener2.Write: {ex.Message}";
            UnityEngine.Debug.LogWarning(message);
            Logger.log(message);
        }
    }
    /// <summary>
    /// Activates the object and registers notifyWho with the base class. It then either listens on
    /// one port or explores all ports.
    /// </summary>
    public override void Enable(BelviRen.InputNotifier.NotifySlotChanges notifyWho = null, bool listen = true, string portName = null) {
        if (CatalogManager.isInternal) { return; }

        gameObject.SetActive(true);
        base.Enable(notifyWho);
        if (listen) {
            Listen(portName);
        } else {
            Explore();
        }
    }

    /// <summary>
    /// Stop clears checking before the object is deactivated, which in Unity also halts the
    /// coroutine. A later Listen can then start a new Check.
    /// </summary>
    public override void Disable() {
        if (CatalogManager.isInternal) { return; }

        base.Disable();
        Stop();
        gameObject.SetActive(false);
    }
}
