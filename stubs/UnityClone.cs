// Stand-in for the Unity engine: Instantiate. The whole hierarchy of the original is cloned: new
// GameObjects and transforms, each component copied field by field, and every reference to an object
// of the original hierarchy turned into a reference to its clone, also inside lists, arrays,
// [Serializable] classes, delegates and UnityEvent listeners (a listener whose target is a component
// or GameObject of the original, or a lambda that captured one, is rebuilt on the clone's
// counterpart). Lists, arrays and UnityEvents are never shared with the original. The clone is in the
// scene and gets Awake/OnEnable at once if active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject RootOf(Object o) => o as GameObject ?? ((Component)o).gameObject;

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null || original.isDestroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var asset = original.CloneShallow();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var source = RootOf(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject from, GameObject to)>();
            GameObject clone;
            Engine.deferDepth++;
            try
            {
                clone = CloneObjects(source, null, map, pairs);
                clone.name = source.name + "(Clone)";
                clone.transform.localPosition = source.transform.position;
                foreach (var (from, to) in pairs)
                    foreach (var c in from.components)
                        if (c is not Transform) CloneComponent(c, to, map);
                foreach (var (_, to) in pairs)
                    foreach (var c in to.components)
                        if (c is not Transform) FixFields(c, map);
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            }
            finally { Engine.deferDepth--; }
            Engine.Refresh(clone);
            return original is GameObject ? clone : (Object)map[original];
        }

        static GameObject CloneObjects(GameObject source, Transform parent, Dictionary<object, object> map, List<(GameObject, GameObject)> pairs)
        {
            var go = new GameObject(source.name) { activeSelfValue = source.activeSelfValue };
            var from = (RectTransform)source.transform;
            var to = (RectTransform)go.transform;
            to.localPosition = from.localPosition;
            to.localScale = from.localScale;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.anchoredPosition = from.anchoredPosition;
            to.sizeDelta = from.sizeDelta;
            to.pivot = from.pivot;
            if (parent != null)
            {
                to.parentValue = parent;
                parent.children.Add(to);
            }
            map[source] = go;
            map[from] = to;
            pairs.Add((source, go));
            foreach (var child in from.children) CloneObjects(child.gameObject, to, map, pairs);
            return go;
        }

        static void CloneComponent(Component original, GameObject target, Dictionary<object, object> map)
        {
            var copy = (Component)original.CloneShallow();
            copy.go = target;
            if (copy is Behaviour b)
            {
                b.awoken = b.enabledCalled = b.started = b.pendingDestroy = false;
                Engine.Register(b);
            }
            target.components.Add(copy);
            map[original] = copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Instance fields of a type and its bases, down to (not including) UnityEngine.Object and the engine's own bookkeeping classes.</summary>
        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        static void FixFields(object target, Dictionary<object, object> map)
        {
            // Every instance field is remapped, private and [NonSerialized] ones included. Unity's
            // Instantiate copies a component through serialization and carries over only
            // serialized fields.
            foreach (var f in FieldsOf(target.GetType()))
            {
                var value = f.GetValue(target);
                var copy = Copy(value, map);
                if (!ReferenceEquals(copy, value)) f.SetValue(target, copy);
            }
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            var type = value.GetType();
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (type.IsValueType || value is string) return value;
            if (map.TryGetValue(value, out var done)) return done;
            switch (value)
            {
                // C# delegates are copied and retargeted onto the clone here. Unity does not
                // serialize delegates, so its clone takes none from the original.
                case Delegate d:
                    return map[value] = CopyDelegate(d, map);
                // Every listener is carried over, including those added at run time with
                // AddListener. In Unity only persistent listeners survive Instantiate.
                case UnityEventBase e:
                    return map[value] = e.CloneWith(listener => CopyDelegate(listener, map));
                case Array a:
                {
                    var array = (Array)a.Clone();
                    map[value] = array;
                    var element = type.GetElementType();
                    if (element.IsPrimitive || element.IsEnum || element == typeof(string)) return array;
                    for (int i = 0; i < array.Length; i++) array.SetValue(Copy(a.GetValue(i), map), i);
                    return array;
                }
                case IList list when type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>):
                {
                    var newList = (IList)Activator.CreateInstance(type);
                    map[value] = newList;
                    foreach (var item in list) newList.Add(Copy(item, map));
                    return newList;
                }
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                map[value] = copy;
                FixFields(copy, map);
                return copy;
            }
            // Anything else, such as a Dictionary or a class without [Serializable], is shared by
            // the clone and the original. Unity does not carry such a field over to its clone.
            return value;
        }

        static Delegate CopyDelegate(Delegate d, Dictionary<object, object> map)
        {
            Delegate result = null;
            foreach (var single in d.GetInvocationList())
            {
                object target = single.Target is Object o ? (map.TryGetValue(o, out var m) ? m : o) : CopyClosure(single.Target, map);
                result = Delegate.Combine(result, ReferenceEquals(target, single.Target) ? single : Delegate.CreateDelegate(single.GetType(), target, single.Method));
            }
            return result;
        }

        /// <summary>A lambda's captured variables: copied when they hold objects of the original hierarchy, which are remapped.</summary>
        static object CopyClosure(object closure, Dictionary<object, object> map)
        {
            if (closure == null || !closure.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false)) return closure;
            if (map.TryGetValue(closure, out var done)) return done;
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(closure, null);
            map[closure] = copy;
            bool changed = false;
            foreach (var f in closure.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = f.GetValue(closure);
                var mapped = value is Object o ? (map.TryGetValue(o, out var m) ? m : o) : CopyClosure(value, map);
                if (ReferenceEquals(mapped, value)) continue;
                f.SetValue(copy, mapped);
                changed = true;
            }
            return map[closure] = changed ? copy : closure;
        }
    }
}
