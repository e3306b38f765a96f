/*
 * Appends timestamped lines to a text file whose path can be changed with target. Each call opens
 * and closes the file itself and reports success as a bool, returning false on any exception
 * instead of throwing.
 */
using System;
using System.IO;
public static class Logger
{
    public static string path = "log.txt";
    public static void target(string newPath)
    {
        path = newPath;
    }
    /// <summary>
    /// Writes only an empty line; with append false it truncates the file to that one line.
    /// </summary>
    public static bool log(bool append = true)
    {
        try
        {
            using (StreamWriter writer = new StreamWriter(path, append))
            {
                writer.WriteLine();
            }
            return true;

        }
        catch
        {
            return false;
        }
    }
    public static bool log(string message, bool append = true)
    {
        try
        {
            using (StreamWriter writer = new StreamWriter(path, append))
            {
                DateTime time = DateTime.UtcNow;
                // The fields are not zero-padded, so 09:05:03 UTC is written as 9:5:3.
                string hh_mm_ss = string.Format("{0}:{1}:{2}", time.Hour, time.Minute, time.Second);
                writer.WriteLine("On " + hh_mm_ss + " : " + message);
            }
            return true;

        }
        catch
        {
            return false;
        }
    }
    public static bool log(string[] messages, bool append = true)
    {
        try
        {
            using (StreamWriter writer = new StreamWriter(path, append))
            {
                // One timestamp is taken for the whole batch, so every line gets the same time.
                DateTime time = DateTime.UtcNow;
                string hh_mm_ss = string.Format("{0}:{1}:{2}", time.Hour, time.Minute, time.Second);
                foreach (string msg in messages)
                    writer.WriteLine("On " + hh_mm_ss + " : " + msg);
            }
            return true;

        }
        catch
        {
            return false;
        }
    }
}
