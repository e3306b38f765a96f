// Stand-in for the board device: pseudo-terminals linked as /dev/ttyUSB<k> that speak its serial protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BelviRen.Device {

/// <summary>
/// The board: N pseudo-terminals, each linked as /dev/ttyUSB&lt;k&gt;, all reporting the same ids
/// (shared/reference/setup-input.md §2). A frame is <c>FE N id… FF</c>; an empty board is the single
/// byte <c>00</c>. Each open of a port gets a frame unsolicited, and a <c>0xAF</c> byte or a
/// <c>"0xAF\n"</c> line is answered with one; other bytes are dropped. A host reads one frame per
/// poll, and some send both forms at once (DeviceProbe2, SerialListener2 probing), so polls that
/// come together get one frame, and none while the host has not read the last one: an extra frame
/// would leave it a frame behind for good.
/// After an empty frame a host may read again without polling (SerialListener), so a port whose
/// last frame was empty and has been read gets the next frame pushed when the ids change, and
/// <c>00</c> again every two seconds (longer than a polling host waits) while they don't.
/// </summary>
public sealed class Board : IDisposable {
    public const string LinkPrefix = "/dev/ttyUSB";
    const int Tick = 50, Repeat = 2000;

    sealed class Port {
        public int Fd = -1, Slave = -1, Watch = -1, Sent;
        public string Link, Pts, Line = "";
        public bool Waiting;
        public long Due;
    }

    readonly Port[] ports;
    readonly int watch = -1;
    readonly object gate = new();
    readonly Thread thread;
    byte[] frame = { 0 };
    int[] ids = Array.Empty<int>();
    int version;
    volatile bool stopping;
    bool stopped;

    /// <summary>Opens <paramref name="count"/> ports linked as /dev/ttyUSB<paramref name="first"/>… and starts serving them.</summary>
    public Board(int count = 1, int first = 0) {
        ports = new Port[count];
        try {
            watch = inotify_init1(O_NONBLOCK | O_CLOEXEC);
            if (watch < 0) { throw Error("inotify_init1"); }
            for (int i = 0; i < count; i++) { OpenPort(ports[i] = new Port(), LinkPrefix + (first + i)); }
        } catch {
            Stop();
            throw;
        }
        thread = new Thread(Run) { IsBackground = true, Name = "board" };
        thread.Start();
    }

    /// <summary>The links, /dev/ttyUSB&lt;k&gt;, in port order.</summary>
    public IReadOnlyList<string> Links => Array.ConvertAll(ports, p => p.Link);
    /// <summary>The pseudo-terminals (/dev/pts/N) the links point to, in port order.</summary>
    public IReadOnlyList<string> PtsPaths => Array.ConvertAll(ports, p => p.Pts);
    public int[] Ids { get { lock (gate) { return (int[])ids.Clone(); } } }

    /// <summary>Sets the board's ids, 0-255 (0 = an empty reader position); none empties the board.</summary>
    public void SetIds(params int[] newIds) {
        if (newIds.Length > 255) { throw new ArgumentException("at most 255 ids"); }
        var f = newIds.Length == 0 ? new byte[] { 0 } : new byte[newIds.Length + 3];
        if (newIds.Length > 0) {
            f[0] = 0xFE; f[1] = (byte)newIds.Length; f[^1] = 0xFF;
            for (int i = 0; i < newIds.Length; i++) {
                if (newIds[i] < 0 || newIds[i] > 255) { throw new ArgumentOutOfRangeException(nameof(newIds), "ids are 0-255"); }
                f[i + 2] = (byte)newIds[i];
            }
        }
        lock (gate) { ids = (int[])newIds.Clone(); frame = f; version++; }
    }

    /// <summary>Stops serving, closes the ports and removes the links; a second caller returns once
    /// the first is done (a signal's handler must not let the program end before the links go).</summary>
    public void Stop() {
        lock (ports) {
            if (stopped) { return; }
            stopped = stopping = true;
            if (thread != null && thread != Thread.CurrentThread) { thread.Join(); }
            if (watch >= 0) { close(watch); }
            foreach (var p in ports) {
                if (p == null) { continue; }
                if (p.Link != null && new FileInfo(p.Link).LinkTarget == p.Pts) { File.Delete(p.Link); }
                if (p.Slave >= 0) { close(p.Slave); }
                if (p.Fd >= 0) { close(p.Fd); }
            }
        }
    }

    public void Dispose() => Stop();

    void OpenPort(Port p, string link) {
        p.Fd = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC);
        if (p.Fd < 0 || grantpt(p.Fd) != 0 || unlockpt(p.Fd) != 0) { throw Error("posix_openpt"); }
        p.Pts = Marshal.PtrToStringAnsi(ptsname(p.Fd));
        // The board keeps the slave open itself, to drop what a host left unread when the next one
        // opens it (the kernel keeps it), and so that the master never hangs up. Raw mode, so that
        // a frame sent as the host opens the port is not echoed or held for a line before the
        // host sets its own mode.
        p.Slave = open(p.Pts, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC);
        var t = new byte[256];
        if (p.Slave < 0 || tcgetattr(p.Slave, t) != 0) { throw Error("open " + p.Pts); }
        cfmakeraw(t);
        if (tcsetattr(p.Slave, 0, t) != 0) { throw Error("tcsetattr"); }
        p.Watch = inotify_add_watch(watch, p.Pts, IN_OPEN);
        if (p.Watch < 0) { throw Error("inotify_add_watch " + p.Pts); }
        var old = new FileInfo(link);
        if (old.LinkTarget != null) { old.Delete(); }
        else if (old.Exists) { throw new IOException(link + " exists and is not a link"); }
        File.CreateSymbolicLink(link, p.Pts);
        p.Link = link;
    }

    void Run() {
        var fds = new PollFd[ports.Length + 1];
        var buf = new byte[4096];
        while (!stopping) {
            fds[0] = new PollFd { Fd = watch, Events = POLLIN };
            for (int i = 0; i < ports.Length; i++) { fds[i + 1] = new PollFd { Fd = ports[i].Fd, Events = POLLIN }; }
            poll(fds, (ulong)fds.Length, Tick);
            byte[] f; int v;
            lock (gate) { f = frame; v = version; }
            long now = Environment.TickCount64;
            // Each open gets a fresh frame, after dropping what earlier hosts left unread, as a
            // closed serial port does.
            for (int n; (n = (int)read(watch, buf, buf.Length)) > 0;) {
                for (int k = 0; k + 16 <= n; k += 16 + BitConverter.ToInt32(buf, k + 12)) {
                    var p = Array.Find(ports, q => q.Watch == BitConverter.ToInt32(buf, k));
                    if (p == null || (BitConverter.ToUInt32(buf, k + 4) & IN_OPEN) == 0) { continue; }
                    tcflush(p.Slave, TCIFLUSH);
                    p.Line = "";
                    Send(p, f, v, now);
                }
            }
            foreach (var p in ports) {
                bool asked = false;
                for (int n; (n = (int)read(p.Fd, buf, buf.Length)) > 0;) {
                    for (int k = 0; k < n; k++) { asked |= Request(p, buf[k]); }
                }
                if ((asked || p.Waiting && (now >= p.Due || p.Sent != v)) && Unread(p) == 0) { Send(p, f, v, now); }
            }
        }
    }

    /// <summary>True for a lone 0xAF byte and for the end of a "0xAF" text line.</summary>
    static bool Request(Port p, byte b) {
        if (b == 0xAF) { p.Line = ""; return true; }
        if (b == 0x0A) { bool r = p.Line == "0xAF"; p.Line = ""; return r; }
        if (p.Line.Length < 8) { p.Line += (char)b; }
        return false;
    }

    static void Send(Port p, byte[] f, int v, long now) {
        write(p.Fd, f, f.Length);
        p.Sent = v;
        p.Waiting = f[0] == 0;
        p.Due = now + Repeat;
    }

    /// <summary>Bytes sent that the host has not read yet.</summary>
    static int Unread(Port p) { int n = 0; ioctl(p.Slave, FIONREAD, ref n); return n; }

    static IOException Error(string what) => new IOException(what + ": " + Marshal.GetLastPInvokeErrorMessage());

    const int FIONREAD = 0x541B, O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, O_CLOEXEC = 0x80000, TCIFLUSH = 0;
    const short POLLIN = 1;
    const uint IN_OPEN = 0x20;
    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int Fd; public short Events, Revents; }
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcflush(int fd, int queue);
    [DllImport("libc")] static extern int ioctl(int fd, ulong request, ref int n);
    [DllImport("libc", SetLastError = true)] static extern int inotify_init1(int flags);
    [DllImport("libc", SetLastError = true)] static extern int inotify_add_watch(int fd, string path, uint mask);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int poll([In, Out] PollFd[] fds, ulong n, int timeout);
    [DllImport("libc")] static extern nint read(int fd, byte[] buf, nint n);
    [DllImport("libc")] static extern nint write(int fd, byte[] buf, nint n);
}
}
