// Engine stand-in: audio (clips with their samples, sources that play for the clip's length on the
// game clock, a microphone that records silence). No sound is heard.
using System;
using System.Text;

namespace UnityEngine {
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public sealed class AudioClip : Object {
        internal float[] m_Data = new float[0];
        internal int m_Samples, m_Channels = 1, m_Frequency = 44100;
        AudioClip() { }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[(long)lengthSamples * channels] };

        /// <summary>Interleaved samples from offsetSamples (per channel) on, as many as data holds.</summary>
        public bool GetData(float[] data, int offsetSamples) {
            int start = offsetSamples * m_Channels;
            if (data == null || start < 0 || start > m_Data.Length) return false;
            Array.Copy(m_Data, start, data, 0, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }

        /// <summary>Reads a RIFF WAVE file (PCM 8/16/24/32-bit, 32-bit float, any channel count);
        /// null for data it cannot read.</summary>
        internal static AudioClip FromWav(byte[] d, string name) {
            if (d == null || d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= d.Length;) {
                string id = Encoding.ASCII.GetString(d, p, 4);
                int size = BitConverter.ToInt32(d, p + 4), body = p + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= d.Length) {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    if (format == 0xFFFE && size >= 26 && body + 26 <= d.Length) format = BitConverter.ToUInt16(d, body + 24);
                } else if (id == "data") {
                    if (channels < 1 || rate < 1 || !(format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32)) return null;
                    int bytes = bits / 8, avail = Math.Min(size < 0 ? int.MaxValue : size, d.Length - body);
                    int frames = avail / (bytes * channels);
                    var clip = Create(name, frames, channels, rate, false);
                    float[] s = clip.m_Data;
                    for (int i = 0, q = body; i < s.Length; i++, q += bytes) {
                        s[i] = format == 3 ? BitConverter.ToSingle(d, q) : bits switch {
                            8 => (d[q] - 128) / 128f,
                            16 => BitConverter.ToInt16(d, q) / 32768f,
                            24 => ((d[q] | d[q + 1] << 8 | d[q + 2] << 16) << 8 >> 8) / 8388608f,
                            _ => BitConverter.ToInt32(d, q) / 2147483648f
                        };
                    }
                    return clip;
                }
                p = body + size + (size & 1);
                if (size < 0) break;
            }
            return null;
        }
    }

    /// <summary>Plays for the clip's length (or loops) on the game clock; time and isPlaying are
    /// worked out from Time.time when read.</summary>
    public sealed class AudioSource : Behaviour {
        AudioClip m_Clip;
        public bool loop;
        public bool playOnAwake = true;
        /// <summary>
        /// Only stored; nothing is mixed or heard, whereas Unity scales the source's output by it.
        /// </summary>
        public float volume = 1f;
        [NonSerialized] bool m_Playing, m_Paused;
        [NonSerialized] float m_Start, m_PausedAt;

        /// <summary>Setting another clip stops the source.</summary>
        public AudioClip clip { get => m_Clip; set { if (!ReferenceEquals(value, m_Clip)) m_Playing = m_Paused = false; m_Clip = value; } }

        float Elapsed => (m_Paused ? m_PausedAt : Time.time) - m_Start;
        /// <summary>A clip that ended by itself keeps its end position; Stop rewinds to 0.</summary>
        bool Ended => m_Playing && !loop && (m_Clip == null || Elapsed >= m_Clip.length);

        public bool isPlaying => m_Playing && !m_Paused && !Ended && Object.IsAlive(m_Clip);
        /// <summary>Seconds into the clip.</summary>
        public float time {
            get {
                if (!m_Playing || m_Clip == null) return 0f;
                if (Ended) return m_Clip.length;
                return loop && m_Clip.length > 0 ? Elapsed % m_Clip.length : Elapsed;
            }
        }

        public void Play() {
            if (m_Clip == null) return;
            if (!enabled || m_GameObject == null || !m_GameObject.activeInHierarchy) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Playing = true; m_Paused = false; m_Start = Time.time;
        }
        public void Stop() => m_Playing = m_Paused = false;
        public void Pause() {
            if (!isPlaying) return;
            m_Paused = true; m_PausedAt = Time.time;
        }
        public void UnPause() {
            if (!m_Paused) return;
            m_Start += Time.time - m_PausedAt; m_Paused = false;
        }

        internal override void OnEngineActivate() { if (enabled && playOnAwake) Play(); }
        internal override void OnEngineDeactivate() => Stop();
    }

    /// <summary>A device stand-in that records silence into a clip, at the game clock's pace.</summary>
    public static class Microphone {
        const string Device = "Default Microphone";
        static AudioClip recording;
        static bool looping;
        static float startTime;

        public static string[] devices => new[] { Device };
        /// <summary>0 and 0: any frequency.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) {
            if (deviceName != null && deviceName != "" && deviceName != Device) return null;
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            looping = loop;
            startTime = Time.time;
            return recording;
        }
        public static int GetPosition(string deviceName) => recording == null ? 0 : looping ? Position() % Math.Max(1, recording.samples) : Math.Min(Position(), recording.samples);
        public static void End(string deviceName) => recording = null;
        static int Position() => (int)((Time.time - startTime) * recording.frequency);
    }
}

namespace UnityEngine.Audio {
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Android {
    /// <summary>The desktop player holds every permission.</summary>
    public struct Permission {
        public const string Microphone = "android.permission.RECORD_AUDIO";
        public static void RequestUserPermission(string permission) { }
    }
}

namespace UnityEngine.Assertions {
    public static class Assert {
        public static void IsTrue(bool condition) { if (!condition) Debug.LogError("Assertion failed. Value was False"); }
    }
}
