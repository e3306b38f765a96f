// Engine stand-in: Instantiate. Copies a hierarchy with its components' serialized fields, as the
// engine does: references to objects inside the copy point at their copies, others stay.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Host;

namespace UnityEngine {
    static class Cloner {
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace) {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, position, rotation, worldSpace);
            if (original is Component c) {
                var map = new Dictionary<Object, Object>();
                CloneTree(c.m_GameObject, parent, position, rotation, worldSpace, map);
                return map[c];
            }
            Object copy = (Object)Create(original.GetType());
            CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace,
                                    Dictionary<Object, Object> map = null) {
            map ??= new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = Build(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map, 0);
            root.m_Transform.CopyFrom(original.m_Transform);
            if (parent != null) root.m_Transform.SetParent(parent, worldSpace && position == null);
            if (position.HasValue) root.m_Transform.position = position.Value;
            if (rotation.HasValue) root.m_Transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Engine.HierarchyActiveChanged(root, true);
            return root;
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
            var dst = new GameObject(src.name, false, src.m_Transform is RectTransform) { tag = src.tag, layer = src.layer };
            dst.m_Active = src.m_Active;
            map[src] = dst;
            map[src.m_Transform] = dst.m_Transform;
            pairs.Add((src.m_Transform, dst.m_Transform));
            foreach (Component c in src.components) {
                if (c is Transform || c.destroyed) continue;
                Component n;
                try {
                    Engine.creatingFor = dst;
                    n = (Component)Create(c.GetType());
                } finally { Engine.creatingFor = null; }
                n.m_GameObject = dst;
                dst.components.Add(n);
                if (n is MonoBehaviour mb) Engine.ComponentAddedSilently(mb);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform ch in src.m_Transform.children) {
                if (ch.m_GameObject.destroyed) continue;
                GameObject child = Build(ch.m_GameObject, map, pairs);
                Engine.RemoveRoot(child.m_Transform);
                child.m_Transform.parentInternal = dst.m_Transform;
                dst.m_Transform.children.Add(child.m_Transform);
            }
            return dst;
        }

        static object Create(Type t) {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static bool IsEngineType(Type t) => t.Assembly == engine;

        /// <summary>The engine serializes public fields and [SerializeField] ones of serializable types;
        /// its own components keep all their state.</summary>
        static bool Serialized(FieldInfo f, bool engineType) {
            if (f.IsStatic || f.IsNotSerialized || f.IsLiteral) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (engineType) return true;
            if (f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return SerializableType(f.FieldType);
        }
        static bool SerializableType(Type t) {
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && SerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableElement(t.GetGenericArguments()[0]);
            return SerializableElement(t);
        }
        static bool SerializableElement(Type t) {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (IsEngineType(t) && t.IsValueType) return true;
            if (t.IsArray || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth) {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType) {
                bool engineType = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (!Serialized(f, engineType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, depth, engineType));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth, bool engineType) {
            switch (v) {
                // A null stays null here. Unity's serializer never keeps null for a field holding
                // a serializable class, an array or a List; it gives the clone a new empty
                // instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (depth > 10) return null;
            if (v is Array a) {
                Type et = t.GetElementType();
                var n = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1, engineType), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(CopyValue(e, map, depth + 1, engineType));
                return n;
            }
            if (t.IsValueType && IsEngineType(t)) return v;
            if (!engineType && !SerializableElement(t)) return null;
            if (engineType && !(t.IsSerializable || IsEngineType(t))) return v;
            object copy = Create(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
