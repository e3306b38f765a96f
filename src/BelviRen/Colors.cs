/*
 * Offers shared color values as static fields, readable without an instance, plus one kept
 * instance.
 */
using UnityEngine;

namespace BelviRen {
    public class Colors : MonoBehaviour {
        public static Colors self = null;

        public static Color visible = new Color(1f, 1f, 1f, 1f);
        public static Color invisible = new Color(1f, 1f, 1f, 0f);
        public static Color white = new Color(1f, 1f, 1f);
        public static Color black = new Color(0f, 0f, 0f);
        public static Color red = new Color(1f, 0f, 0f);
        public static Color green = new Color(0f, 1f, 0f);
        public static Color blue = new Color(0f, 0f, 1f);
        public static Color main = new Color(1f, 1f, 1f);

        public void Awake() {
            // Only the first instance to wake claims self and survives scene loads; later
            // instances leave self unchanged.
            if (self == null) {
                self = this;
                GameObject.DontDestroyOnLoad(self);
            }
        }
    }

}
