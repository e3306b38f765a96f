// Engine stand-in: the object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour). It holds the hierarchy and the components' state; Host.Engine drives the messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Host;

namespace UnityEngine {
    public class UnityException : Exception {
        public UnityException(string message) : base(message) { }
    }
    public class MissingReferenceException : Exception {
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSave = 52, HideAndDontSave = 61 }

    public class Object {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] static int nextId = 1;
        [NonSerialized] readonly int instanceId;
        [NonSerialized] string m_Name = "";
        [NonSerialized] public HideFlags hideFlags;

        /// <summary>
        /// Ids here count up from 1 with each object created. Unity gives objects created at
        /// runtime negative instance IDs.
        /// </summary>
        public Object() { lock (typeof(Object)) instanceId = nextId++; }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => !(o is null) && !o.destroyed;
        /// <summary>The engine throws when a destroyed object is used through a reference kept to it.</summary>
        internal void Alive() {
            if (destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }
        public static bool operator ==(Object a, Object b) {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null, false);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, null, null, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, null, null, instantiateInWorldSpace);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, position, rotation, true);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, position, rotation, true);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, position, rotation, true);

        /// <summary>Takes effect at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f) {
            if (!IsAlive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        /// <summary>
        /// allowDestroyingAssets is ignored, so an asset is destroyed like any other object. Unity
        /// refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) {
            if (!IsAlive(obj)) return;
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            // For a child object, this marks its root, so the whole hierarchy above and around it
            // is kept. Unity applies DontDestroyOnLoad only to root GameObjects, or components on
            // them, and warns for others.
            go.transform.root.gameObject.persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) {
            var res = new List<Object>();
            foreach (GameObject go in Engine.SceneObjects()) {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) res.Add(go);
                foreach (Component c in go.components) if (type.IsInstanceOfType(c) && !c.destroyed) res.Add(c);
            }
            return res.ToArray();
        }
    }

    public sealed class GameObject : Object {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool persistent;
        [NonSerialized] internal bool isAsset;
        [NonSerialized] internal bool m_Active = true;
        /// <summary>
        /// tag and layer are plain fields here: any string can be set as a tag, CompareTag just
        /// compares strings, and layer takes any int. Unity throws for a tag not defined in its tag
        /// list and rejects a layer outside 0–31.
        /// </summary>
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false) {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset, bool rect = false) {
            this.name = name;
            isAsset = asset;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            this.components.Add(m_Transform);
            if (!asset) Engine.Register(this);
        }

        public GameObject gameObject => this;
        public Transform transform { get { Alive(); return m_Transform; } }
        public bool activeSelf { get { Alive(); return m_Active; } }
        public bool activeInHierarchy {
            get {
                if (destroyed || isAsset) return false;
                for (Transform t = m_Transform; t != null; t = t.parentInternal)
                    if (!t.m_GameObject.m_Active) return false;
                return true;
            }
        }
        /// <summary>
        /// This always gives the active scene, whatever scene the object was created in and whether
        /// or not DontDestroyOnLoad kept it. Unity returns the scene the object belongs to.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value) {
            Alive();
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(this, now);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            Alive();
            if (type == typeof(RectTransform) || type == typeof(Transform)) {
                if (type == typeof(RectTransform) && !(m_Transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            Component c;
            try {
                Engine.creatingFor = this;
                c = (Component)Activator.CreateInstance(type, true);
            } finally { Engine.creatingFor = null; }
            c.m_GameObject = this;
            components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        void ReplaceTransform(Transform nt) {
            Transform old = m_Transform;
            nt.m_GameObject = this;
            nt.CopyFrom(old);
            nt.parentInternal = old.parentInternal;
            if (nt.parentInternal != null) {
                int i = nt.parentInternal.children.IndexOf(old);
                nt.parentInternal.children[i] = nt;
            } else Engine.ReplaceRoot(old, nt);
            nt.children.AddRange(old.children);
            foreach (Transform ch in nt.children) ch.parentInternal = nt;
            components[components.IndexOf(old)] = nt;
            m_Transform = nt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) {
            Alive();
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type) {
            foreach (Component c in components) if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) {
            foreach (GameObject go in m_Transform.SelfAndDescendants()) {
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var res = new List<T>();
            foreach (GameObject go in m_Transform.SelfAndDescendants()) {
                if (!includeInactive && !go.activeInHierarchy) continue;
                res.AddRange(go.GetComponents<T>());
            }
            return res.ToArray();
        }
        public T GetComponentInParent<T>() {
            for (Transform t = m_Transform; t != null; t = t.parentInternal) {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>By name, or by a path of names from a root ("a/b"); active objects only.</summary>
        public static GameObject Find(string name) {
            if (name == null) return null;
            if (name.Contains('/')) {
                string[] parts = name.TrimStart('/').Split('/');
                foreach (GameObject root in Engine.Roots()) {
                    if (root.name != parts[0]) continue;
                    Transform t = root.transform;
                    for (int i = 1; i < parts.Length && t != null; i++) t = t.FindDirect(parts[i]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in Engine.SceneObjects()) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }


    public class Component : Object {
        [NonSerialized] internal GameObject m_GameObject;
        protected Component() { m_GameObject = Engine.creatingFor; }
        /// <summary>Engine components (audio, particles) react here when their object becomes active or inactive.</summary>
        internal virtual void OnEngineActivate() { }
        internal virtual void OnEngineDeactivate() { }
        public GameObject gameObject { get { Alive(); return m_GameObject; } }
        public Transform transform { get { Alive(); return m_GameObject?.m_Transform ?? throw new NullReferenceException("The component is not attached to a GameObject."); } }
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable {
        [NonSerialized] internal Transform parentInternal;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] public bool hasChanged;

        internal virtual void CopyFrom(Transform o) {
            m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale;
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }

        public Vector3 position {
            get => parentInternal == null ? m_LocalPosition : parentInternal.TransformPoint(m_LocalPosition);
            set => localPosition = parentInternal == null ? value : parentInternal.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => parentInternal == null ? m_LocalRotation : parentInternal.rotation * m_LocalRotation;
            set => localRotation = parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentInternal == null ? m_LocalScale : Vector3.Scale(parentInternal.lossyScale, m_LocalScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) {
            Vector3 s = lossyScale;
            Vector3 q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : q.x / s.x, s.y == 0 ? 0 : q.y / s.y, s.z == 0 ? 0 : q.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public Transform parent { get => parentInternal; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentInternal != null) t = t.parentInternal; return t; } }
        public int childCount => children.Count;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) {
            if (p == parentInternal) return;
            for (Transform t = p; t != null; t = t.parentInternal) if (t == this) return;
            bool wasActive = m_GameObject.activeInHierarchy, persistent = root.m_GameObject.persistent;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            if (parentInternal != null) parentInternal.children.Remove(this); else Engine.RemoveRoot(this);
            parentInternal = p;
            if (p != null) p.children.Add(this); else { m_GameObject.persistent = persistent; Engine.AddRoot(this); }
            if (worldPositionStays) {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0 ? scale.x : scale.x / ps.x, ps.y == 0 ? scale.y : scale.y / ps.y, ps.z == 0 ? scale.z : scale.z / ps.z);
            }
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) Engine.HierarchyActiveChanged(m_GameObject, nowActive);
        }
        public Transform GetChild(int index) {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        internal Transform FindDirect(string n) => children.FirstOrDefault(c => c.m_GameObject.name == n);
        /// <summary>A child by name, or a path of names below this transform; inactive ones too.</summary>
        public Transform Find(string n) {
            Transform t = this;
            foreach (string part in n.Split('/')) { t = t.FindDirect(part); if (t == null) return null; }
            return t;
        }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<GameObject> SelfAndDescendants() {
            yield return m_GameObject;
            foreach (Transform c in children.ToArray())
                foreach (GameObject g in c.SelfAndDescendants()) yield return g;
        }
    }

    public class Behaviour : Component {
        [SerializeField] bool m_Enabled = true;
        public bool enabled {
            get => m_Enabled;
            set {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        [NonSerialized] internal bool awoken, started, enabledCalled;

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value) {
            var m = Engine.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
            return Engine.StartCoroutine(this, routine, methodName);
        }
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, c => c.root == routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) Engine.StopCoroutines(this, c => c == routine); }
        public void StopCoroutine(string methodName) => Engine.StopCoroutines(this, c => c.methodName == methodName);
        public void StopAllCoroutines() => Engine.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object {
        /// <summary>
        /// Both overloads only run the type's constructor. Unity's CreateInstance also sends the
        /// new object its Awake and OnEnable messages.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }
}
