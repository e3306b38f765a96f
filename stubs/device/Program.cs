// Stand-in for the board device: the console start of Board; ids are typed on standard input.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelviRen.Device {

static class Program {
    const string Usage = "usage: Device [--ports N] [--first K]   then lines: ids (e.g. 3 0 7), clear (or empty), quit";

    static int Main(string[] args) {
        int count = 1, first = 0;
        for (int i = 0; i < args.Length; i++) {
            if (i + 1 < args.Length && args[i] == "--ports" && int.TryParse(args[++i], out count) && count > 0) { continue; }
            if (i + 1 < args.Length && args[i] == "--first" && int.TryParse(args[++i], out first) && first >= 0) { continue; }
            Console.Error.WriteLine(Usage);
            return 2;
        }
        Board board;
        try {
            board = new Board(count, first);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => board.Stop());
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => board.Stop());
        using var onHup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ => board.Stop());
        // Declared after the handlers, so that it stops the board while they still hold a signal.
        using var _ = board;
        for (int i = 0; i < count; i++) { Console.WriteLine($"{board.Links[i]} {board.PtsPaths[i]}"); }
        for (string line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";) {
            try {
                board.SetIds(line == "clear" ? new int[0] : line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
            } catch (Exception e) when (e is FormatException or OverflowException or ArgumentException) {
                Console.Error.WriteLine($"not ids (0-255, at most 255): {line}");
            }
        }
        return 0;
    }
}
}
