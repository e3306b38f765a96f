/*
 * Finds and reads a serial device that reports how many slots are filled and the id in each.
 * Explore and List start one thread per port name from DeviceProbe, running TestPort or
 * SoftTestPort, which add ports that answer or open to portsVerified and call notify. Listen
 * instead starts the Check coroutine, which opens one port, reads a frame on each interval, passes
 * the count and ids to notify and writes the next poll. The static fields, such as slots, count
 * and checking, are shared by every instance and by the probe threads.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Threading;
using BelviRen;

public class SerialListener : InputNotifier
{
    /// <summary>
    /// Tries before giving up: open attempts and polls in TestPort, and consecutive read timeouts
    /// in Check.
    /// </summary>
    private int atemptLimit = 10;

    /// <summary>
    /// Read and write timeout in milliseconds for new ports; TestPort doubles its own port's copy
    /// on each timeout.
    /// </summary>
    public int timeout = 500;
    public static float interval = 1f;

    private static int[] slots;

    private static string[] portNames = null;
    private static int portNumber = 0;
    /// <summary>
    /// Written by Check and by each TestPort thread, so it holds the most recent count read from
    /// any port.
    /// </summary>
    private static int count = 0;
    /// <summary>
    /// Set once Check reads any byte; while it is false, Check sends both poll forms.
    /// </summary>
    private static bool valid = false;
    private static bool checking = false;
    /// <summary>
    /// Set when a frame starts with its count rather than 254; Check then polls with the text form
    /// only.
    /// </summary>
    private static bool bluetooth = false;

    private SerialPort sp = null;
    private int atemptCount = 0;

    public List<SerialPort> portsVerified;
    public List<Thread> explorers;
    public override string port
    {
        get
        {
            if (sp != null) return sp.PortName;
            return "...";
        }
    }
    public int rate
    {
        get
        {
            if (sp != null) return sp.BaudRate;
            // -1 means Check has not created a port yet.
            return -1;
        }
    }
    public static int Count
    {
        get
        {
            return count;
        }
    }
    public static int[] Slots
    {
        get
        {
            return slots;
        }
    }

    public bool Bluetooth
    {
        get
        {
            return bluetooth;
        }
    }

    public class UnexpectedException : Exception
    {
        private int id { get; set; }
        public UnexpectedException(string message, int which = -1)
        : base(message)
        {
            id = which;
        }
    }

    /// <summary>
    /// Lighter probe used by List. A port counts as verified if it merely opens at 9600 baud, 8N1,
    /// with no exchange; it is stored closed and notify gets a zero count.
    /// </summary>
    private void SoftTestPort(string name)
    {
        if (portsVerified == null) return;
        SerialPort newSP = new SerialPort();
        newSP.PortName = name;
        newSP.Parity = System.IO.Ports.Parity.None;
        newSP.DataBits = 8;
        newSP.StopBits = StopBits.One;
        newSP.BaudRate = 9600;
        newSP.WriteTimeout = timeout;
        newSP.ReadTimeout = timeout;
        try
        {
            newSP.Open();
            if (newSP.IsOpen)
            {
                newSP.Close();
                portsVerified.Add(newSP);
                notify(0);
            }
        }
        catch(Exception e)
        {
            newSP.Close();
            string message = string.Format("{0}@SerialListener: {1}", e.GetType().Name, e.Message);
            Debug.LogWarning(message);
            Logger.log(message);
        }

    }
    /// <summary>
    /// Worker-thread probe used by Explore. It makes up to atemptLimit passes, each either opening
    /// the port or sending a poll and reading the reply, and it adds the port to portsVerified and
    /// reports it once a nonzero count comes back.
    /// </summary>
    private void TestPort(string name)
    {
        if (portsVerified == null) return;
        SerialPort newSP = new SerialPort();

        newSP.PortName = name;
        newSP.Parity = System.IO.Ports.Parity.None;
        newSP.DataBits = 8;
        newSP.StopBits = StopBits.One;
        newSP.BaudRate = 9600;
        newSP.WriteTimeout = timeout;
        newSP.ReadTimeout = timeout;

        bool initialized = false;
        bool holdBacks = false;
        // This local counter shadows the field, so each thread counts its own attempts.
        int atemptCount = 0;
        int message = -1;

        while (atemptCount < atemptLimit)
        {
            if (newSP.IsOpen)
            {
                try
                {
                    newSP.DiscardInBuffer();
                    newSP.DiscardOutBuffer();
                    if (initialized)
                    {
                        // if it did already connect, then non-computable
                        // messages shouldn't matter, since it already failed
                        // prior.
                        if (holdBacks)
                        {
                            // holdBacks is true when the last reply began with the count itself,
                            // so only the text poll is sent; after a 254 reply only the byte poll
                            // is sent.
                            Write("0xAF", false, newSP);
                        }
                        else
                        {
                            Write("AF", true, newSP);
                        }
                    }
                    else
                    {
                        // otherwise
                        // its the 50/50 message flipping scheme
                        // until one winds out of time
                        Write("0xAF", false, newSP);
                        // Hexadecimal "AF" is sent as the single byte 0xAF, while "0xAF" goes out
                        // as text plus a newline (see Write).
                        Write("AF", true, newSP);
                    }

                    // Blocks for up to ReadTimeout; a timeout goes to the handler below, which
                    // doubles both timeouts, for example 500, 1000, 2000 ms.
                    message = newSP.ReadByte();
                    initialized = true;

                    // There are two reply shapes: 254 followed by the count, or the count alone;
                    // for example, the bytes 254, 3 and a lone 3 both give count 3.
                    if (message == 254)
                    {
                        holdBacks = false;
                        count = newSP.ReadByte();
                        if (count == 0)
                        {
                            // A zero count retries, as one more attempt.
                            atemptCount++;
                            continue;
                        }

                        // Locked because every probe thread adds to the same list.
                        lock (portsVerified)
                        {
                            notify(count);
                            portsVerified.Add(newSP);
                        }
                        // The port is closed and the probe ends.
                        newSP.Close();
                        break;
                    }
                    else
                    {
                        holdBacks = true;
                        count = message;
                        if (count == 0)
                        {
                            atemptCount++;
                            continue;
                        }

                        lock (portsVerified)
                        {
                            notify(count);
                            portsVerified.Add(newSP);
                        }
                        newSP.Close();
                        break;
                    }

                }
                catch (TimeoutException)
                {
                    // timeout, so we increase initialization time
                    // there are certain issues arising from weird
                    // baud rates that can only be fixed with an increased wait time
                    newSP.ReadTimeout *= 2;
                    newSP.WriteTimeout *= 2;

                }
                catch (Exception e)
                {
                    string m = string.Format("{0}@TestPort.Check: {1}", e.GetType().Name, e.Message);
                    Debug.LogWarning(m);
                    Logger.log(m);
                    // Closing sends the next pass through the open branch, which reopens the port.
                    newSP.Close();
                }
                message = -1;
                atemptCount++;
            }
            else
            {
                try
                {
                    newSP.Open();
                }
                catch (Exception e)
                {
                    newSP.Close();
                    string m = string.Format("{0}@SerialListener({1}): {2}", e.GetType().Name, newSP.PortName, e.Message);
                    Debug.LogWarning(m);
                    Logger.log(m);
                }
                message = -1;
                // Failed opens use up attempts too, so a port that never opens stops after
                // atemptLimit tries.
                atemptCount++;

            }
        }
        // A port still open when the attempts run out is closed, as no list holds it.
        newSP.Close();
    }

    /// <summary>
    /// Tests if all serial ports can interact with the application.
    /// Filters all serial ports that can.
    /// 
    /// verifying step.
    /// </summary>
    public void Explore(int timeout = -1, int atempts = -1)
    {

        // Only positive arguments override the stored timeout and attempt limit, and the new
        // values stay for later probes and Check.
        if (timeout > 0)
            this.timeout = timeout;

        if (atempts > 0)
            atemptLimit = atempts;

        if (portsVerified == null)
            portsVerified = new List<SerialPort>();
        else
            portsVerified.Clear();

        portNames = DeviceProbe.GetPortNames(true);


        // Threads from an earlier probe are aborted first, which also closes any ports they left
        // open.
        if (explorers == null)
            explorers = new List<Thread>();
        else
            Abort();

        foreach (string pn in portNames)
        {
            // One thread per port name, so ports are probed in parallel and may finish in any
            // order.
            Thread thread = new Thread(() => TestPort(pn));
            explorers.Add(thread);
            thread.Start();
        }


    }

    /// <summary>
    /// Stops every probe thread with Thread.Abort, then discards the buffers of each verified port
    /// still open, closes it and empties the list.
    /// </summary>
    public void Abort()
    {
        if (explorers != null)
        {
            foreach (Thread explorer in explorers)
            {
                explorer.Abort();
            }
            explorers.Clear();
        }
        if (portsVerified != null)
        {
            foreach (SerialPort newSp in portsVerified)
            {
                if (newSp.IsOpen)
                {
                    newSp.DiscardInBuffer();
                    newSp.DiscardOutBuffer();
                    newSp.Close();
                }
            }
            portsVerified.Clear();
        }

    }


    /// <summary>
    /// Coroutine behind Listen. With the port open it reads one frame, reports it and sends a poll;
    /// with the port closed it opens the given name, Settings.portName or the next name in the
    /// cycle. It then waits interval seconds and repeats until Stop clears checking.
    /// </summary>
    private IEnumerator Check(string portName = null)
    {
        checking = true;
        // The port is built only on the first call; later calls reuse this SerialPort.
        if (sp == null)
        {
            sp = new SerialPort();

            if (portName != null)
                sp.PortName = portName;
            sp.Parity = System.IO.Ports.Parity.None;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.BaudRate = 9600;
            sp.WriteTimeout = timeout;
            sp.ReadTimeout = timeout;
        }
        while (checking)
        {
            if (sp.IsOpen)
            {
                try
                {
                    int message = -1;
                    message = sp.ReadByte();
                    // Any byte read marks the device as answering, so later polls use one form
                    // only.
                    valid = true;
                    if (message >= 0)
                    {
                        atemptCount = 0;
                        // Accepted frames are 254, N, ids, 255 or N, 254, ids, 255; for example,
                        // 254, 2, 5, 9, 255 and 2, 254, 5, 9, 255 both give count 2 and slots [5,
                        // 9].
                        if (message == 254)
                        {
                            count = sp.ReadByte();
                            if (count == 0)
                            {
                                notify(0, new int[] { });
                                // The continue skips the wait at the end of the loop, so the next
                                // byte is read at once.
                                continue;
                            }
                        }
                        else
                        {
                            count = message;
                            if (count == 0)
                            {
                                notify(0, new int[] { });
                                continue;
                            }
                            message = sp.ReadByte();

                            if (!bluetooth)
                            {
                                bluetooth = true;
                            }
                        }
                        if (message != 254)
                        {
                            Debug.LogWarning("Bad Start: " + message + " =/= 254");
                            throw new UnexpectedException("Bad Start: " + message + " is not 254");
                        }

                        // A new array is made for each frame, so a caller holding the previous
                        // Slots array keeps its values.
                        slots = new int[count];
                        string cache = "";
                        for (int i = 0; i < count; i++)
                        {
                            slots[i] = sp.ReadByte();
                            cache += string.Format("{0},", slots[i]);
                        }

                        message = sp.ReadByte();
                        if (message != 255)
                        {
                            Debug.LogWarning("Bad Size or Wrong End: " + message + " =/= 255");
                            throw new UnexpectedException("Bad End: " + message);
                        }
                    }

                }
                catch (TimeoutException)
                {
                    // Timeouts count consecutively, since any byte read resets the counter; past
                    // atemptLimit the port is closed and the next open attempt starts at once,
                    // without waiting.
                    atemptCount++;
                    if (atemptCount > this.atemptLimit)
                    {
                        atemptCount = 0;
                        sp.Close();
                        continue;
                    }
                }
                catch (UnexpectedException e)
                {
                    string m = string.Format("{0}@SerialListener.Check: {1}", e.GetType().Name, e.Message);

                    Debug.LogWarning(m);
                    Logger.log(m);
                    // The buffers are dropped so the next read starts on fresh data; control then
                    // falls through to the report and poll below.
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                catch (Exception e)
                {
                    // If a frame was read before, other failures zero its ids and report the count
                    // with no ids and the error text; the port is then closed so the next pass
                    // reopens it.
                    if (slots != null)
                    {
                        try
                        {
                            for (int i = 0; i < slots.Length; i++)
                            {
                                slots[i] = 0;
                            }
                        }
                        catch
                        {
                            slots = new int[count];
                        }
                        notify(count, null, e.Message);
                    }

                    string m = string.Format("{0}@SerialListener.Check: {1}", e.GetType().Name, e.Message);
                    Debug.LogWarning(m);
                    Logger.log(m);
                    sp.Close();
                    continue;
                }

                try
                {
                    // Also runs after a timeout below the limit, so the same count and slots can
                    // be sent again.
                    notify(count, slots);
                }
                catch(Exception e)
                {
                    notify(0, null, e.Message);
                }

                // Polls with both forms until a byte has been read, then with text for count-first
                // devices and with the single byte otherwise.
                if (!valid)
                {
                    Write("AF", true);
                    Write("0xAF", false);
                }
                else if (bluetooth)
                {
                    Write("0xAF", false);
                }
                else
                {
                    Write("AF", true);
                }
            }
            else
            {
                if (portName == null)
                {
                    try
                    {
                        if (Settings.portName == null)
                        {
                            portNames = DeviceProbe.GetPortNames();
                            if (portNames == null || portNames.Length == 0)
                            {
                                Logger.log("@SerialListener: No Serial Ports Available");

                                notify(0, null, "No Serial Ports Available");
                            }
                            else
                            {
                                sp.Close();
                                if(Settings.portName != null)
                                {
                                    portNumber = new List<string>(portNames).IndexOf(Settings.portName);
                                }
                                else
                                {
                                    // portNumber starts at 0 and is advanced before use, so with
                                    // three ports the order is index 1, 2, 0, 1 and so on, one per
                                    // closed pass.
                                    portNumber++;
                                    if (portNumber >= portNames.Length)
                                    {
                                        portNumber = 0;
                                    }
                                    sp.PortName = portNames[portNumber];
                                }
                                sp.Open();
                            }
                        }
                        else
                        {
                            sp.PortName = Settings.portName;
                            sp.Open();
                        }
                    }
                    catch(Exception e)
                    {
                        string m = string.Format("{0}@SerialListener: {1}", e.GetType().Name, e.Message);
                        Debug.LogWarning(m);
                        Logger.log(m);
                        sp.Close();
                        // Marks the device as not answering, so the polls go back to sending both
                        // forms.
                        valid = false;
                    }
                }
                else // manual portname definition
                {
                    try
                    {
                        // An explicit name is retried every interval until it opens.
                        sp.Open();
                    }
                    catch (Exception e)
                    {
                        string m = string.Format("{0}@SerialListener: {1}", e.GetType().Name, e.Message);
                        Debug.LogWarning(m);
                        Logger.log(m);
                    }
                }
            }

            yield return new WaitForSeconds(interval);
        }

        checking = false;
        yield return null;
    }

    public void Listen(string portName = null)
    {
        if (!gameObject.activeSelf) return;
        // checking is static, so only one Check loop runs across all instances, and a call made
        // while one runs is ignored.
        if (!checking)
        {
            StartCoroutine(Check(portName));
        }
    }
    public void Stop()
    {
        // The loop exits at its next test of checking, after the current wait.
        checking = false;
    }

    /// <summary>
    /// Sends msg on overport if one is given, otherwise on sp, and opens the target first if it is
    /// closed; when sp has not been created and no overport is given, nothing is sent.
    /// </summary>
    private void Write(string msg, bool hexadecimal = false, SerialPort overport = null)
    {
        SerialPort current = sp;
        if (overport == null)
        {
            if (sp == null)
            {
                return;
            }
            else if (!sp.IsOpen)
            {
                sp.Open();
            }
        }
        else
        {
            current = overport;
            if (!overport.IsOpen)
            {
                overport.Open();
            }
        }
        try
        {

            if (hexadecimal)
            {
                // Hexadecimal text is split on spaces into bytes; for example, "AF 01" becomes
                // 0xAF, 0x01.
                byte[] code = msg.Split(' ').Select(s => Convert.ToByte(s, 16)).ToArray();
                current.Write(code, 0, code.Length);
            }
            else
            {
                current.Write(msg + '\n');
            }
        }
        catch (TimeoutException)
        {
            // A write timeout is dropped silently; the next poll tries again.
            return;
        }
        catch (Exception e)
        {
            string m = string.Format("{0}@SerialListener.Write: {1}", e.GetType().Name, e.Message);
            Debug.LogWarning(m);
            Logger.log(m);
        }
    }

    /// <summary>
    /// Works like Explore but with SoftTestPort and the current timeouts, and it first activates
    /// the object and registers notifyWho through the base Enable.
    /// </summary>
    public void List(NotifySlotChanges notifyWho = null)
    {
        gameObject.SetActive(true);
        base.Enable(notifyWho);
        if (portsVerified == null)
            portsVerified = new List<SerialPort>();
        else
            portsVerified.Clear();

        portNames = DeviceProbe.GetPortNames(true);


        if (explorers == null)
            explorers = new List<Thread>();
        else
            Abort();

        foreach (string pn in portNames)
        {
            Thread thread = new Thread(() => SoftTestPort(pn));
            explorers.Add(thread);
            thread.Start();
        }
    }

    public override void Enable(NotifySlotChanges notifyWho = null, bool listen = true, string portName = null)
    {
        // Activated first because Listen does nothing on an inactive object; with listen false
        // every port is probed through Explore with its defaults.
        gameObject.SetActive(true);
        base.Enable(notifyWho);
        if (listen)
            Listen(portName);
        else
            Explore();
    }
    public override void Disable()
    {
        base.Disable();
        // Stop runs before deactivation, which halts the coroutine before it can clear checking
        // itself; without this, a leftover flag would block later Listen calls.
        Stop();
        gameObject.SetActive(false);
    }
}
