// Engine stand-in: 2D colliders and bodies. Nothing is simulated; each frame the colliders' world
// bounds give the trigger messages (enter, stay, exit) and the pointer messages (enter, exit).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Host;

namespace UnityEngine {
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }

    public sealed class Rigidbody2D : Component {
        public RigidbodyType2D bodyType { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public float mass { get; set; } = 1f;
        public bool useAutoMass { get; set; }
    }

    public abstract class Collider2D : Behaviour {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        /// <summary>The Rigidbody2D on this object or the nearest parent.</summary>
        public Rigidbody2D attachedRigidbody {
            get {
                for (Transform t = transform; t != null; t = t.parentInternal)
                    foreach (Component c in t.m_GameObject.components) if (c is Rigidbody2D rb && !rb.destroyed) return rb;
                return null;
            }
        }
        /// <summary>World bounds: the shape's size times |lossyScale| around the offset point (rotation
        /// turns the offset only).</summary>
        public Bounds bounds {
            get {
                Vector3 s = transform.lossyScale;
                Vector2 size = Size(new Vector2(Math.Abs(s.x), Math.Abs(s.y)));
                return new Bounds(transform.TransformPoint(offset), new Vector3(size.x, size.y, 0));
            }
        }
        internal abstract Vector2 Size(Vector2 scale);
        public virtual bool OverlapPoint(Vector2 point) {
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }
        internal override void OnEngineActivate() => Contacts2D.Track();
        internal override void OnEngineDeactivate() => Contacts2D.Drop(this);
    }

    public sealed class BoxCollider2D : Collider2D {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2 Size(Vector2 scale) => Vector2.Scale(size, scale);
    }

    public sealed class CircleCollider2D : Collider2D {
        public float radius { get; set; } = 0.5f;
        internal override Vector2 Size(Vector2 scale) => Vector2.one * (2 * radius * Math.Max(scale.x, scale.y));
        public override bool OverlapPoint(Vector2 point) {
            Bounds b = bounds;
            return ((Vector2)b.center - point).magnitude <= b.extents.x;
        }
    }

    /// <summary>Compares the colliders' bounds at the start of each frame. A pair touches when the
    /// bounds overlap, at least one is a trigger and at least one has a Rigidbody2D (not the same one);
    /// its messages go to the scripts on each collider's object and on its body's object.</summary>
    static class Contacts2D {
        static readonly Dictionary<(int, int), (Collider2D a, Collider2D b)> touching = new Dictionary<(int, int), (Collider2D, Collider2D)>();
        static List<GameObject> hovered = new List<GameObject>();

        static Contacts2D() { Engine.BeforeUpdate += Tick; }
        /// <summary>The first call subscribes to the frame.</summary>
        internal static void Track() { }

        static void Tick() {
            var live = new List<Collider2D>();
            foreach (GameObject g in Engine.SceneObjects())
                if (g.activeInHierarchy)
                    foreach (Component c in g.components) if (c is Collider2D col && !col.destroyed && col.enabled) live.Add(col);

            var now = new Dictionary<(int, int), (Collider2D, Collider2D)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                    if (Touch(live[i], live[j])) now[Key(live[i], live[j])] = (live[i], live[j]);
            foreach (var p in touching.ToArray()) {
                if (now.ContainsKey(p.Key)) continue;
                touching.Remove(p.Key);
                if (live.Contains(p.Value.a)) To(p.Value.a, p.Value.b, "OnTriggerExit2D");
                if (live.Contains(p.Value.b)) To(p.Value.b, p.Value.a, "OnTriggerExit2D");
            }
            foreach (var p in now) {
                bool stay = touching.ContainsKey(p.Key);
                touching[p.Key] = p.Value;
                Both(p.Value, stay ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            }

            var over = new List<GameObject>();
            Camera cam = Camera.main;
            if (cam != null) {
                Vector2 point = cam.ScreenToWorldPoint(Input.mousePosition);
                foreach (Collider2D c in live) if (!over.Contains(c.m_GameObject) && c.OverlapPoint(point)) over.Add(c.m_GameObject);
            }
            foreach (GameObject g in hovered) if (!g.destroyed && !over.Contains(g)) Send(g, "OnMouseExit", null);
            foreach (GameObject g in over) if (!hovered.Contains(g)) Send(g, "OnMouseEnter", null);
            hovered = over;
        }

        /// <summary>A collider turned off, deactivated or destroyed ends its contacts at once.</summary>
        internal static void Drop(Collider2D c) {
            foreach (var p in touching.Where(p => ReferenceEquals(p.Value.a, c) || ReferenceEquals(p.Value.b, c)).ToArray()) {
                touching.Remove(p.Key);
                Both(p.Value, "OnTriggerExit2D");
            }
        }

        static (int, int) Key(Collider2D a, Collider2D b) => (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));

        static bool Touch(Collider2D a, Collider2D b) {
            if (!a.isTrigger && !b.isTrigger) return false;
            Rigidbody2D ra = a.attachedRigidbody, rb = b.attachedRigidbody;
            if ((ra is null && rb is null) || ReferenceEquals(ra, rb)) return false;
            Bounds x = a.bounds, y = b.bounds;
            return x.min.x < y.max.x && x.max.x > y.min.x && x.min.y < y.max.y && x.max.y > y.min.y;
        }

        static void Both((Collider2D a, Collider2D b) p, string message) {
            To(p.a, p.b, message);
            To(p.b, p.a, message);
        }
        /// <summary>To the scripts of the collider's object and of its body's object, if active.</summary>
        static void To(Collider2D self, Collider2D other, string message) {
            if (self.destroyed || self.m_GameObject.destroyed || !self.m_GameObject.activeInHierarchy) return;
            Rigidbody2D rb = self.attachedRigidbody;
            Send(self.m_GameObject, message, other);
            if (rb != null && rb.m_GameObject != self.m_GameObject) Send(rb.m_GameObject, message, other);
        }
        static void Send(GameObject g, string message, object arg) {
            foreach (Component c in g.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) Engine.CallMessage(mb, message, arg);
        }
    }
}
