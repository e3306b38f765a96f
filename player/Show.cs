// The start program's eyes: prints the active scene, each active object indented by hierarchy
// with its position, texts, pictures, animation and sound, as a person would see it.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;

namespace Player {
    /// <summary>
    /// Turns the scene into plain text so a run can be read or compared line by line; every number
    /// goes through F and every colour through Tint, so output does not depend on the machine's
    /// locale.
    /// </summary>
    public static class Show {
        public static void Scene(TextWriter o) {
            // Time is shown with one decimal and the invariant culture, so 2.25 seconds prints as
            // "2.3" with a point even where the locale uses a comma.
            o.WriteLine("== scene " + Engine.ActiveScene + " at " + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            foreach (var (go, depth) in Engine.Hierarchy()) {
                // Any hide flag excludes the object, such as the HideAndDontSave runner that
                // Numba.Awaiting creates, so helper objects do not show in the listing.
                if (go.hideFlags != HideFlags.None) continue;
                // Two spaces per level: an object at depth 2 is indented by four spaces.
                o.WriteLine(new string(' ', depth * 2) + Describe(go));
            }
            o.WriteLine("==");
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 3f gives "3", 1.5f gives "1.5", 1.234f
        /// gives "1.23".
        /// </summary>
        static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

        public static string Describe(GameObject go) {
            var parts = new List<string> { go.name };
            Vector3 p = go.transform.position;
            // Only x and y of the world position are shown; a size is added only for a
            // RectTransform that also has an Image, giving e.g. "(10, 20) 160x30".
            parts.Add("(" + F(p.x) + ", " + F(p.y) + ")" + (go.transform is RectTransform rt && go.GetComponent<Image>() != null ? " " + F(rt.rect.width) + "x" + F(rt.rect.height) : ""));
            // Only classes from the game's own assembly are listed; game classes derived from
            // Graphic or Selectable are left out here, and those derived from the UI types below
            // still match the cases in the switch.
            var scripts = go.GetComponents<MonoBehaviour>().Where(m => m.GetType().Assembly.GetName().Name == "Assembly-CSharp"
                && !(m is Graphic) && !(m is Selectable)).Select(m => m.GetType().Name).ToList();
            if (scripts.Count > 0) parts.Add("[" + string.Join(", ", scripts) + "]");
            foreach (Component c in go.GetComponents<Component>()) {
                switch (c) {
                    // Newlines are escaped so each object stays on one output line.
                    case Text t: parts.Add("\"" + t.text.Replace("\n", "\\n") + "\"" + Tint(t.color, Color.white)); break;
                    case Image i: parts.Add("image=" + (i.sprite != null ? i.sprite.name : "none") + Tint(i.color, Color.white)); break;
                    // The chosen option is starred: options A, B, C with value 1 print as
                    // "options=[A, *B*, C]".
                    case Dropdown d: parts.Add("options=[" + string.Join(", ", d.options.Select((x, n) => n == d.value ? "*" + x.text + "*" : x.text)) + "]" + (d.interactable ? "" : " (disabled)")); break;
                    // An enabled button adds nothing; only a button that cannot be pressed is
                    // marked.
                    case Button b: if (!b.interactable) parts.Add("(disabled)"); break;
                    case Slider s: parts.Add("value=" + F(s.value)); break;
                    case InputField f: parts.Add("input=\"" + f.text + "\""); break;
                    case SpriteRenderer r: parts.Add("sprite=" + (r.sprite != null ? r.sprite.name : "none") + Tint(r.color, Color.white)); break;
                    case Spine.Unity.SkeletonAnimation a:
                        var te = a.AnimationState?.GetCurrent(0);
                        // Only track 0 is reported, with "(once)" added when its entry does not
                        // loop.
                        parts.Add("anim=" + (te != null ? te.Animation.Name + (te.Loop ? "" : "(once)") : "none") + (a.Skeleton?.Skin != null ? " skin=" + a.Skeleton.Skin.Name : ""));
                        break;
                    case AudioSource s: if (s.isPlaying && s.clip != null) parts.Add("playing=" + s.clip.name); break;
                    case ParticleSystem ps: if (ps.isPlaying) parts.Add("particles"); break;
                }
            }
            return string.Join("  ", parts);
        }

        static readonly (Color c, string name)[] names = {
            (Color.white, "white"), (Color.black, "black"), (Color.red, "red"), (Color.green, "green"), (Color.yellow, "yellow"), (Color.clear, "clear")
        };
        /// <summary>
        /// Gives "" when the colour equals the expected one (white at every call here), a leading
        /// space and a name for a listed colour, else its components: (0.5, 0.5, 0.5, 1) gives "
        /// rgba(0.5,0.5,0.5,1)".
        /// </summary>
        static string Tint(Color c, Color usual) {
            if (c == usual) return "";
            foreach (var n in names) if (n.c == c) return " " + n.name;
            return " rgba(" + F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a) + ")";
        }
    }
}
