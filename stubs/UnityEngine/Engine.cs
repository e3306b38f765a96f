// Engine stand-in: the frame loop that the engine ran. It calls the scripts' messages (Awake,
// OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), runs coroutines, Invoke timers and
// async continuations on the loop's thread, destroys objects at the end of the frame and loads
// scenes through the builders that the start program registers. The player runs it on the real
// clock; a test steps it with a set frame time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.Host {
    public static class Engine {
        [ThreadStatic] internal static GameObject creatingFor;
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<Transform> roots = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        static readonly List<GameObject> built = new List<GameObject>();
        static readonly Dictionary<string, int> userLayers = new Dictionary<string, int>();
        static bool building;
        static float fixedTime;
        static string pendingScene;
        static LoopContext context;

        /// <summary>Creates the objects of a scene by name; the start program fills it.</summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        public static string ActiveScene { get; private set; } = "";
        public static bool QuitRequested { get; internal set; }
        public static string PersistentDataPath = System.IO.Path.Combine(Environment.CurrentDirectory, "persistent");
        /// <summary>The folder that Resources.Load reads.</summary>
        public static string ResourcesPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Called at the start of each frame, before the scripts' Update (physics, pointer).</summary>
        public static event Action BeforeUpdate;
        public static int MainThreadId { get; private set; }

        /// <summary>Forgets every object (they compare equal to null) and timer; the loop's thread becomes this one.</summary>
        public static void Reset() {
            foreach (GameObject g in all) { g.destroyed = true; foreach (Component c in g.components) c.destroyed = true; }
            all.Clear(); roots.Clear(); behaviours.Clear(); coroutines.Clear(); invokes.Clear();
            pendingDestroy.Clear(); built.Clear(); building = false; pendingScene = null; fixedTime = 0;
            ActiveScene = ""; QuitRequested = false;
            Time.Reset(); Input.Reset();
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            context = new LoopContext();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        static Engine() { Reset(); }

        public static void DefineLayer(string name, int index) => userLayers[name] = index;
        internal static int UserLayer(string name) => name != null && userLayers.TryGetValue(name, out int i) ? i : -1;

        // ---- registry ----
        internal static void Register(GameObject go) {
            all.Add(go);
            roots.Add(go.m_Transform);
            if (building) built.Add(go);
        }
        internal static IEnumerable<GameObject> SceneObjects() => all.Where(g => !g.destroyed).ToArray();
        internal static IEnumerable<GameObject> Roots() => roots.Select(t => t.m_GameObject).Where(g => !g.destroyed).ToArray();
        internal static void AddRoot(Transform t) { if (!t.m_GameObject.isAsset && !roots.Contains(t)) roots.Add(t); }
        internal static void RemoveRoot(Transform t) => roots.Remove(t);
        internal static void ReplaceRoot(Transform old, Transform nt) { int i = roots.IndexOf(old); if (i >= 0) roots[i] = nt; }
        /// <summary>The active objects with their depth, in hierarchy order (for the player's `show`).</summary>
        public static IEnumerable<(GameObject go, int depth)> Hierarchy(bool includeInactive = false) {
            foreach (Transform r in roots.ToArray())
                foreach (var e in Walk(r, 0, includeInactive)) yield return e;
        }
        static IEnumerable<(GameObject, int)> Walk(Transform t, int depth, bool includeInactive) {
            if (t.m_GameObject.destroyed || (!includeInactive && !t.m_GameObject.m_Active)) yield break;
            yield return (t.m_GameObject, depth);
            foreach (Transform c in t.children.ToArray())
                foreach (var e in Walk(c, depth + 1, includeInactive)) yield return e;
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name) {
            lock (methods) {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod)
                        .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                    if (m != null) break;
                }
                methods[(type, name)] = m;
                return m;
            }
        }
        /// <summary>Calls the script's method of that name if it has one; a returned enumerator runs as a coroutine.</summary>
        public static bool CallMessage(MonoBehaviour mb, string name, object arg = null) {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null) return false;
            try {
                object r = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null);
                // Any message that returns an enumerator runs as a coroutine here, Update
                // included. Unity lets only some messages, such as Start, be coroutines.
                if (r is IEnumerator e) StartCoroutine(mb, e, null);
            } catch (TargetInvocationException ex) {
                Debug.LogException(ex.InnerException ?? ex);
            } catch (Exception ex) {
                Debug.LogException(ex);
            }
            return true;
        }

        static void Wake(MonoBehaviour mb) {
            if (!mb.awoken && !mb.destroyed) {
                mb.awoken = true;
                CallMessage(mb, "Awake");
            }
            if (!mb.destroyed && mb.enabled && !mb.enabledCalled && mb.m_GameObject.activeInHierarchy) {
                mb.enabledCalled = true;
                CallMessage(mb, "OnEnable");
            }
        }
        static void ActivateObject(GameObject g) {
            foreach (Component c in g.components.ToArray()) {
                if (c.destroyed || !g.activeInHierarchy) continue;
                if (c is MonoBehaviour mb) Wake(mb);
                else c.OnEngineActivate();
            }
        }
        internal static void ComponentAddedSilently(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void ComponentAdded(Component c) {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (building || !c.m_GameObject.activeInHierarchy) return;
            if (c is MonoBehaviour m) Wake(m); else c.OnEngineActivate();
        }
        internal static void HierarchyActiveChanged(GameObject go, bool active) {
            if (building) return;
            foreach (GameObject g in go.m_Transform.SelfAndDescendants().ToArray()) {
                if (g.destroyed || g.activeInHierarchy != active) continue;
                if (active) { ActivateObject(g); continue; }
                foreach (Component c in g.components.ToArray()) {
                    if (c is MonoBehaviour mb) {
                        if (mb.enabledCalled) { mb.enabledCalled = false; CallMessage(mb, "OnDisable"); }
                        StopCoroutines(mb, x => true);
                    } else c.OnEngineDeactivate();
                }
            }
        }
        internal static void EnabledChanged(Behaviour b) {
            if (building || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b is MonoBehaviour mb) {
                if (!mb.awoken) return;
                if (mb.enabled && !mb.enabledCalled) { mb.enabledCalled = true; CallMessage(mb, "OnEnable"); }
                else if (!mb.enabled && mb.enabledCalled) { mb.enabledCalled = false; CallMessage(mb, "OnDisable"); }
            } else if (b.enabled) b.OnEngineActivate(); else b.OnEngineDeactivate();
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t) {
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        internal static void DestroyNow(Object obj) {
            if (obj.destroyed) return;
            if (obj is GameObject go) {
                var tree = go.m_Transform.SelfAndDescendants().ToArray();
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour mb) { if (mb.enabledCalled) { mb.enabledCalled = false; CallMessage(mb, "OnDisable"); } }
                        else if (g.activeInHierarchy) c.OnEngineDeactivate();
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken) CallMessage(mb, "OnDestroy");
                Transform p = go.m_Transform.parentInternal;
                if (p != null) p.children.Remove(go.m_Transform); else roots.Remove(go.m_Transform);
                foreach (GameObject g in tree) {
                    foreach (Component c in g.components) Forget(c);
                    g.destroyed = true;
                    all.Remove(g);
                }
            } else if (obj is Component c) {
                if (c is MonoBehaviour mb) {
                    if (mb.enabledCalled) { mb.enabledCalled = false; CallMessage(mb, "OnDisable"); }
                    if (mb.awoken) CallMessage(mb, "OnDestroy");
                } else c.OnEngineDeactivate();
                c.m_GameObject?.components.Remove(c);
                Forget(c);
            } else obj.destroyed = true;
        }
        static void Forget(Component c) {
            c.destroyed = true;
            if (c is MonoBehaviour mb) {
                behaviours.Remove(mb);
                StopCoroutines(mb, x => true);
                invokes.RemoveAll(i => i.owner == mb);
            }
        }

        // ---- scenes ----
        internal static void RequestScene(string name) => pendingScene = name;
        /// <summary>Destroys what is not kept across loads, then builds the scene and wakes its objects.</summary>
        public static void LoadSceneNow(string name) {
            if (!SceneBuilders.TryGetValue(name, out Action builder)) {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (Transform r in roots.ToArray())
                if (!r.m_GameObject.persistent) DestroyNow(r.m_GameObject);
            ActiveScene = name;
            built.Clear();
            building = true;
            try { builder(); } finally { building = false; }
            foreach (GameObject g in built.ToArray())
                if (!g.destroyed && g.activeInHierarchy) ActivateObject(g);
            built.Clear();
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName) {
            if (routine == null) { Debug.LogError("Coroutine couldn't be started!"); return null; }
            if (owner.destroyed || !owner.m_GameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.m_GameObject?.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which) {
            foreach (Coroutine c in coroutines.Where(c => c.owner == owner && which(c)).ToArray()) Finish(c);
        }
        static void Finish(Coroutine c) {
            c.done = true;
            coroutines.Remove(c);
        }
        static bool Ready(Coroutine c, bool endOfFrame) {
            object w = c.waitFor;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (c.resumeFrame > Time.frameCount) return false;
            switch (w) {
                case null: return true;
                case WaitForSeconds s: return Time.time >= c.resumeTime;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                // WaitForFixedUpdate lands in this case, so it resumes after the next frame's
                // Update. Unity resumes it right after FixedUpdate.
                default: return true;
            }
        }
        static void Advance(Coroutine co) {
            while (!co.done) {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); } catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                if (!moved) {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitFor = cur;
                co.resumeFrame = Time.frameCount + 1;
                if (cur is WaitForSeconds s) co.resumeTime = Time.time + s.seconds;
                return;
            }
        }
        static void RunCoroutines(bool endOfFrame) {
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && Ready(c, endOfFrame)) Advance(c);
        }

        // ---- invoke ----
        class InvokeEntry { public MonoBehaviour owner; public string name; public float due, rate; }
        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float rate) =>
            invokes.Add(new InvokeEntry { owner = mb, name = name, due = Time.time + time, rate = rate });
        internal static void CancelInvoke(MonoBehaviour mb, string name) => invokes.RemoveAll(i => i.owner == mb && (name == null || i.name == name));
        internal static bool IsInvoking(MonoBehaviour mb, string name) => invokes.Any(i => i.owner == mb && (name == null || i.name == name));
        static void RunInvokes() {
            foreach (InvokeEntry i in invokes.ToArray()) {
                if (i.due > Time.time || !invokes.Contains(i)) continue;
                if (i.rate > 0) i.due += i.rate; else invokes.Remove(i);
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (i.owner.m_GameObject.activeInHierarchy) CallMessage(i.owner, i.name);
            }
        }

        // ---- the frame ----
        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt) {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(dt);
            try { BeforeUpdate?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && mb.awoken && mb.isActiveAndEnabled) { mb.started = true; CallMessage(mb, "Start"); }
            // FixedUpdate once for each fixed step the frame passed.
            for (; fixedTime + Time.fixedDeltaTime <= Time.time; fixedTime += Time.fixedDeltaTime)
                foreach (MonoBehaviour mb in behaviours.ToArray())
                    if (mb.started && mb.isActiveAndEnabled) CallMessage(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled) CallMessage(mb, "Update");
            RunInvokes();
            RunCoroutines(false);
            context.RunPending();
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled) CallMessage(mb, "LateUpdate");
            RunCoroutines(true);
            foreach (var d in pendingDestroy.ToArray())
                if (d.time <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
            Input.EndFrame();
            if (pendingScene != null) { string s = pendingScene; pendingScene = null; LoadSceneNow(s); }
        }

        /// <summary>Steps frames of dt seconds for the given game time.</summary>
        public static void Run(float seconds, float dt = 1f / 30f) {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-5f && !QuitRequested) { Step(dt); Thread.Sleep(0); }
        }
        /// <summary>Runs posted continuations on the loop's thread, as the engine's context does.</summary>
        sealed class LoopContext : SynchronizationContext {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) {
                if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public void RunPending() {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item)) {
                    try { item.Item1(item.Item2); } catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }
}

namespace UnityEngine {
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal float resumeTime;
        internal int resumeFrame;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction {
        public float waitTime;
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting {
            get { if (until < 0) until = Time.realtimeSinceStartup + waitTime; return Time.realtimeSinceStartup < until; }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction {
        bool m_Done;
        Action<AsyncOperation> m_Completed;
        public int priority;
        public virtual float progress => m_Done ? 1f : 0f;
        public bool isDone => m_Done;
        /// <summary>Raised on the loop's thread when the operation ends; at once if it has ended.</summary>
        public event Action<AsyncOperation> completed {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        protected internal void Complete() {
            if (m_Done) return;
            m_Done = true;
            var c = m_Completed; m_Completed = null;
            c?.Invoke(this);
        }
    }
}
