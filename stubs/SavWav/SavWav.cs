// Stand-in for the SavWav script: saves a clip as a 16-bit PCM WAV file under
// <persistentDataPath>/Recordings, where the game lists its recordings.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class SavWav {
    public static bool Save(string filename, AudioClip clip) {
        if (!filename.ToLowerInvariant().EndsWith(".wav")) filename += ".wav";
        string folder = Path.Combine(Application.persistentDataPath, "Recordings");
        Directory.CreateDirectory(folder);
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        using (var w = new BinaryWriter(File.Create(Path.Combine(folder, filename)))) {
            int bytes = samples.Length * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)clip.channels);
            w.Write(clip.frequency); w.Write(clip.frequency * clip.channels * 2); w.Write((short)(clip.channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes);
            foreach (float s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue));
        }
        return true;
    }
}
