// Spine stand-in: reads the skeleton JSON export (bones, slots, skin names, animation durations) and
// the atlas text (pages and region names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Spine {
    internal static class SkeletonJson {
        /// <summary>Throws on text that is not a skeleton (bad JSON, a bone or slot naming a missing bone).</summary>
        internal static SkeletonData Read(string json, float scale) {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("The skeleton JSON is not an object.");
            var data = new SkeletonData();
            // Only name, parent, x and y are read for a bone; Spine's reader also reads length,
            // rotation, scale, shear and transform mode.
            foreach (JsonElement b in Items(root, "bones")) {
                string name = Str(b, "name") ?? throw new FormatException("A bone has no name.");
                string parentName = Str(b, "parent");
                BoneData parent = parentName == null ? null : data.FindBone(parentName) ?? throw new FormatException("Parent bone not found: " + parentName);
                data.Bones.Add(new BoneData(data.Bones.Count, name, parent) { X = Num(b, "x") * scale, Y = Num(b, "y") * scale });
            }
            foreach (JsonElement s in Items(root, "slots")) {
                string boneName = Str(s, "bone");
                BoneData bone = data.FindBone(boneName) ?? throw new FormatException("Slot bone not found: " + boneName);
                data.Slots.Add(new SlotData(data.Slots.Count, Str(s, "name"), bone) { AttachmentName = Str(s, "attachment") });
            }
            // 3.8 lists skins as [{"name":..., "attachments":{...}}]; older exports as {"name": {...}}.
            if (root.TryGetProperty("skins", out JsonElement skins)) {
                if (skins.ValueKind == JsonValueKind.Array) foreach (JsonElement s in skins.EnumerateArray()) AddSkin(data, Str(s, "name"));
                else if (skins.ValueKind == JsonValueKind.Object) foreach (JsonProperty p in skins.EnumerateObject()) AddSkin(data, p.Name);
            }
            if (root.TryGetProperty("animations", out JsonElement animations) && animations.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in animations.EnumerateObject()) data.Animations.Add(new Animation(p.Name, MaxTime(p.Value)));
            return data;
        }

        static void AddSkin(SkeletonData data, string name) {
            var skin = new Skin(name);
            data.Skins.Add(skin);
            if (name == "default") data.DefaultSkin = skin;
        }

        /// <summary>The largest "time" of any key in any timeline of the animation (keys without one are at 0).</summary>
        static float MaxTime(JsonElement e) {
            float max = 0;
            if (e.ValueKind == JsonValueKind.Object) {
                foreach (JsonProperty p in e.EnumerateObject())
                    max = Math.Max(max, p.Name == "time" && p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetSingle() : MaxTime(p.Value));
            } else if (e.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement x in e.EnumerateArray()) max = Math.Max(max, MaxTime(x));
            }
            return max;
        }

        static IEnumerable<JsonElement> Items(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : (IEnumerable<JsonElement>)Array.Empty<JsonElement>();
        static string Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static float Num(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
    }

    public class AtlasPage {
        public string name;
        public object rendererObject;
        public int width, height;
        public override string ToString() => name;
    }

    public class AtlasRegion {
        public string name;
        public AtlasPage page;
        public override string ToString() => name;
    }

    /// <summary>The atlas text: a page is a file-name line after a blank line (or at the top), followed by
    /// its "key: value" lines; the other lines without a colon name the page's regions.</summary>
    public class Atlas {
        internal readonly List<AtlasPage> pages = new List<AtlasPage>();
        internal readonly List<AtlasRegion> regions = new List<AtlasRegion>();

        public Atlas(TextReader reader, string imagesDir, TextureLoader textureLoader) {
            AtlasPage page = null;
            AtlasRegion region = null;
            bool newPage = true;
            for (string line; (line = reader.ReadLine()) != null;) {
                string t = line.Trim();
                if (t.Length == 0) { newPage = true; continue; }
                int colon = t.IndexOf(':');
                if (colon < 0 && newPage) {
                    page = new AtlasPage { name = t };
                    region = null;
                    newPage = false;
                    pages.Add(page);
                    textureLoader?.Load(page, Path.Combine(imagesDir ?? "", t));
                } else if (colon < 0) {
                    region = new AtlasRegion { name = t, page = page };
                    regions.Add(region);
                } else if (page != null && region == null && t.Substring(0, colon).Trim() == "size") {
                    string[] wh = t.Substring(colon + 1).Split(',');
                    if (wh.Length == 2 && int.TryParse(wh[0].Trim(), out int w) && int.TryParse(wh[1].Trim(), out int h)) { page.width = w; page.height = h; }
                }
            }
        }
    }
}
