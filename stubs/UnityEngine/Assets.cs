// Engine stand-in: the asset types (textures, sprites, text, materials, shaders, fonts). They hold
// their data and sizes; nothing is drawn.
using System;
using System.IO;

namespace UnityEngine {

    public class Texture : Object {
        [SerializeField] internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
    }

    public class Texture2D : Texture {
        public Texture2D(int width, int height) { m_Width = width; m_Height = height; }
        /// <summary>Reads the size from a PNG (or JPEG) header; false for other data.</summary>
        public bool LoadImage(byte[] data) {
            // No pixels are decoded or kept; only the size from the header is stored. Unity's
            // LoadImage decodes the pixels into the texture.
            if (!ImageSize(data, out int w, out int h)) { m_Width = m_Height = 8; return false; }
            m_Width = w; m_Height = h;
            return true;
        }
        /// <summary>
        /// Does nothing here; Unity's Apply uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        internal static bool ImageSize(byte[] d, out int w, out int h) {
            w = h = 0;
            if (d == null || d.Length < 24) return false;
            if (d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G') {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return true;
            }
            if (d[0] == 0xFF && d[1] == 0xD8) {
                for (int i = 2; i + 9 < d.Length;) {
                    if (d[i] != 0xFF) return false;
                    byte m = d[i + 1];
                    int len = d[i + 2] << 8 | d[i + 3];
                    if (m >= 0xC0 && m <= 0xC3) { h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8]; return true; }
                    i += 2 + len;
                }
            }
            return false;
        }
    }


    public sealed class Sprite : Object {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;
        Sprite() { }
        /// <summary>pivot is relative to the rect (0..1), as the engine takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_PixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        /// <summary>In pixels from the rect's corner, as the engine reports it.</summary>
        public Vector2 pivot => m_Pivot;
        public float pixelsPerUnit => m_PixelsPerUnit;
        /// <summary>In world units, centred on the pivot.</summary>
        public Bounds bounds {
            get {
                Vector3 size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0);
                Vector3 center = new Vector3((m_Rect.width / 2 - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height / 2 - m_Pivot.y) / m_PixelsPerUnit, 0);
                return new Bounds(center, size);
            }
        }
    }

    public class TextAsset : Object {
        string m_Text;
        byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; m_Text = System.Text.Encoding.UTF8.GetString(bytes); }
        public string text => m_Text;
        public byte[] bytes => m_Bytes ?? System.Text.Encoding.UTF8.GetBytes(m_Text);
        public override string ToString() => m_Text;
    }

    public sealed class Shader : Object {
        Shader() { }
        /// <summary>Every shader name is found (the stand-in draws nothing).</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object {
        [SerializeField] Shader m_Shader;
        [SerializeField] Texture m_MainTexture;
        [SerializeField] Color m_Color = Color.white;
        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { m_Shader = source.m_Shader; m_MainTexture = source.m_MainTexture; m_Color = source.m_Color; name = source.name; }
        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Texture mainTexture { get => m_MainTexture; set => m_MainTexture = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        /// <summary>
        /// The name is ignored and the main texture is always returned; Unity returns the texture
        /// bound to the named shader property.
        /// </summary>
        public Texture GetTexture(string name) => m_MainTexture;
    }

    public sealed class Font : Object {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
