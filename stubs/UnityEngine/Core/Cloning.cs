// Stand-in for the Unity engine's Object.Instantiate (the copying part): headless, written from
// the scripts' calls. A GameObject (or a component's GameObject) is copied with its whole
// hierarchy: new objects and components of the same types, every instance field copied (public
// and private, inherited too); references into the copied hierarchy point at the copies; arrays,
// lists, dictionaries and the scripts' [Serializable] classes are copied, delegates keep the new
// component's own value. The copy then joins the scene (unless its parent is a prefab) and wakes
// up as usual.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Engine
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyObjects(sourceGo, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
            root.name = sourceGo.name + "(Clone)";

            // Placement: world values of the original unless a parent is given without world space.
            var src = sourceGo.m_Transform;
            var t = root.m_Transform;
            if (parent != null && !worldSpace) { t.SetParent(parent, false); }
            else
            {
                Vector3 pos = position ?? src.position, scale = src.lossyScale;
                Quaternion rot = rotation ?? src.rotation;
                t.localPosition = pos;
                t.localRotation = rot;
                t.localScale = scale;
                if (parent != null) t.SetParent(parent, true);
            }
            if (parent == null) { SetInScene(root, true); Refresh(root); }
            return (Object)map[original];
        }

        // New GameObjects, Transforms and components mirroring the source hierarchy, outside the scene.
        static GameObject CopyObjects(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, false);
            go.tag = src.tag;
            go.layer = src.layer;
            go.m_ActiveSelf = src.m_ActiveSelf;
            if (src.m_Transform is RectTransform) go.m_Transform.ReplaceWith(new RectTransform());
            go.m_Transform.CopyFrom(src.m_Transform);
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy;
                try { copy = (Component)Activator.CreateInstance(c.GetType(), true); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException ? e.InnerException : e); continue; }
                copy.m_GameObject = go;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                var childCopy = CopyObjects(child.m_GameObject, map);
                childCopy.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        // Copies the fields declared from `type` up to (not including) the engine's own base classes.
        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (map.TryGetValue(v, out var done)) return done;
            var type = v.GetType();
            if (v is Array a)
            {
                if (a.Rank > 1) return map[v] = a.Clone();   // a multi-dimensional array (of plain values) whole
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && (v is IList || v is IDictionary) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = Activator.CreateInstance(type);
                map[v] = copy;
                if (v is IDictionary d)
                    foreach (DictionaryEntry e in d) ((IDictionary)copy)[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                else
                    foreach (var item in (IList)v) ((IList)copy).Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly && !(v is IEnumerator))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                CopyFields(v, copy, type, map);
                return copy;
            }
            return v;
        }
    }
}
