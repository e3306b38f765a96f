/*
 * Keeps the first Settings instance as a static singleton across scene loads; isManual is true
 * only for an empty, non-null portName.
 */
using UnityEngine;

namespace BelviRen {
    public class Settings : MonoBehaviour {
        public static Settings self;
        public static string portName;
        public static bool isManual => portName != null && portName.Length == 0;

        public void Awake() {
            if (self == null) {
                self = this;
                DontDestroyOnLoad(self);
            }
        }
    }
}
