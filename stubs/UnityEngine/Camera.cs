// Engine stand-in: the camera. It holds its view settings and maps screen points to the world as an
// orthographic camera looking along +z does; nothing is drawn.
using UnityEngine.Host;

namespace UnityEngine {
    public sealed class Camera : Behaviour {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        /// <summary>The viewport, as fractions of the screen.</summary>
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main {
            get {
                foreach (GameObject g in Engine.SceneObjects()) {
                    if (g.tag != "MainCamera" || !g.activeInHierarchy) continue;
                    foreach (Component c in g.components) if (c is Camera cam && !cam.destroyed && cam.enabled) return cam;
                }
                return null;
            }
        }

        /// <summary>orthographicSize world units per half viewport height, centred on the camera; z is the
        /// camera's z plus the given distance.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p) {
            Rect r = pixelRect;
            Vector3 c = transform.position;
            float unit = r.height > 0 ? orthographicSize / (r.height / 2) : 0f;
            return new Vector3(c.x + (p.x - r.center.x) * unit, c.y + (p.y - r.center.y) * unit, c.z + p.z);
        }
    }
}
