// The start program's hands: finds an object by name and works its UI as a person would.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Host;
using UnityEngine.UI;

namespace Player {
    public static class Ui {
        /// <summary>An object by name or by a path of names ("Canvas/Play"), active ones first.</summary>
        public static GameObject Find(string name) {
            var all = Engine.Hierarchy(true).Select(e => e.go).ToList();
            // A path is matched as a plain string suffix of the full path, so "Canvas/Play"
            // matches "Root/Canvas/Play" and also "Root/MyCanvas/Play".
            Func<GameObject, bool> match = name.Contains('/') ? g => Path(g).EndsWith(name) : g => g.name == name;
            // The first active match in hierarchy order wins; an inactive match is used only when
            // no active one exists.
            GameObject go = all.FirstOrDefault(g => match(g) && g.activeInHierarchy) ?? all.FirstOrDefault(match);
            if (go == null) throw new ArgumentException("no object named " + name);
            return go;
        }
        /// <summary>
        /// Builds the path from the root down, names joined by '/'.
        /// </summary>
        static string Path(GameObject g) => g.transform.parent == null ? g.name : Path(g.transform.parent.gameObject) + "/" + g.name;

        public static bool Click(GameObject go) {
            // A missing Button is a caller error and throws, while a button that cannot be pressed
            // only prints a note and returns false.
            Button b = go.GetComponent<Button>() ?? throw new ArgumentException(go.name + " is not a button");
            if (!b.isActiveAndEnabled || !b.interactable) { Console.WriteLine("? " + go.name + " cannot be clicked now"); return false; }
            // An exception from a handler is logged rather than thrown, so the run goes on and the
            // click still counts as done.
            try { b.onClick.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
            return true;
        }

        public static bool Select(GameObject go, int index) {
            Dropdown d = go.GetComponent<Dropdown>() ?? throw new ArgumentException(go.name + " is not a dropdown");
            if (!d.isActiveAndEnabled || !d.interactable) { Console.WriteLine("? " + go.name + " cannot be chosen from now"); return false; }
            d.value = index;
            return true;
        }

        /// <summary>
        /// Unlike Click and Select, this does not check whether the field is active or
        /// interactable; onEndEdit is fired with the same text after it is set.
        /// </summary>
        public static bool Type(GameObject go, string text) {
            InputField f = go.GetComponent<InputField>() ?? throw new ArgumentException(go.name + " is not an input field");
            f.text = text;
            f.onEndEdit.Invoke(text);
            return true;
        }

        /// <summary>Calls a handler that the scene wired to an event of this object's UI.</summary>
        public static bool Call(GameObject go, string method, string arg) {
            // Components are tried in order, and the first one with a fitting public method is the
            // only one called.
            foreach (Component c in go.GetComponents<Component>()) {
                MethodInfo m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(x => x.Name == method && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length == (arg == null ? 0 : 1) ? 0 : 1).FirstOrDefault();
                if (m == null) continue;
                var ps = m.GetParameters();
                object[] a = ps.Length == 0 ? null : new[] { Convert(ps[0], arg) };
                try {
                    object r = m.Invoke(c, a);
                    // An IEnumerator result would do nothing if it were only returned, so it is
                    // run as a coroutine on the component.
                    if (r is System.Collections.IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
                } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return true;
            }
            throw new ArgumentException(go.name + " has no method " + method);
        }

        /// <summary>
        /// Without an argument, event-data parameters get a pointer event at the mouse position,
        /// and others get their default value, zero for value types or null. With one, enums parse
        /// case-insensitively ("left" gives Left), GameObjects are looked up through Find, and the
        /// rest use the invariant culture, so "0.5" becomes 0.5f in any locale.
        /// </summary>
        static object Convert(ParameterInfo p, string arg) {
            Type t = p.ParameterType;
            if (arg == null) {
                if (typeof(BaseEventData).IsAssignableFrom(t)) return new PointerEventData(EventSystem.current) { position = Input.mousePosition };
                return p.HasDefaultValue ? p.DefaultValue : t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            if (t == typeof(string)) return arg;
            if (t.IsEnum) return Enum.Parse(t, arg, true);
            if (t == typeof(GameObject)) return Find(arg);
            return System.Convert.ChangeType(arg, t, CultureInfo.InvariantCulture);
        }
    }
}
