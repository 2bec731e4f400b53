// Stand-in for the Unity engine: the core that keeps every live object and calls the messages by
// reflection (private or public, declared in the class or a base class) in Unity's order: Awake and
// OnEnable when a component first becomes active in a scene, OnDisable when it stops being active and
// enabled, OnDestroy when an awoken component goes. A method named Reset is never called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();

        /// <summary>While above zero (a scene being built, a hierarchy being cloned) no message is sent.</summary>
        internal static int deferDepth;

        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
        }
        static readonly Dictionary<Type, Messages> messageTables = new Dictionary<Type, Messages>();

        static Messages MessagesOf(Type type)
        {
            if (messageTables.TryGetValue(type, out var m)) return m;
            MethodInfo Find(string name)
            {
                for (var t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
                {
                    var method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method != null && !method.ContainsGenericParameters) return method;
                }
                return null;
            }
            m = new Messages
            {
                Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"),
                LateUpdate = Find("LateUpdate"), OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"),
            };
            messageTables[type] = m;
            return m;
        }

        internal static void Register(Behaviour b)
        {
            b.messages = MessagesOf(b.GetType());
            behaviours.Add(b);
        }

        /// <summary>Calls one message; an exception is logged (Debug.LogException) and the caller goes on, as in Unity.</summary>
        internal static void Send(Behaviour b, MethodInfo method)
        {
            if (method == null) return;
            try { method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static bool Live(GameObject go) => !go.isDestroyed && !go.IsPrefabContent && go.activeInHierarchy;

        /// <summary>Brings one behaviour's Awake/OnEnable/OnDisable state in line with its object's state.</summary>
        internal static void Refresh(Component c)
        {
            if (deferDepth > 0 || c is not Behaviour b || b.isDestroyed) return;
            var go = b.gameObject;
            if (!b.awoken)
            {
                if (!Live(go)) return;
                b.awoken = true;
                Send(b, b.messages.Awake);
                if (b.isDestroyed) return;
            }
            bool shouldRun = Live(go) && b.enabled;
            if (shouldRun && !b.enabledCalled && !b.pendingDestroy && !go.pendingDestroy)
            {
                b.enabledCalled = true;
                Send(b, b.messages.OnEnable);
            }
            else if (!shouldRun && b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, b.messages.OnDisable);
            }
            if (b is MonoBehaviour mb && !go.activeInHierarchy) mb.StopAllCoroutines();
        }

        internal static void Refresh(GameObject go)
        {
            if (deferDepth > 0) return;
            foreach (var g in Subtree(go))
                foreach (var c in g.components.ToArray()) Refresh(c);
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (var child in t.children.ToArray()) Walk(child);
            }
            Walk(go.transform);
            return list;
        }

        internal static IEnumerable<GameObject> Roots() => objects.Where(g => !g.isDestroyed && g.transform.parent == null).ToList();

        /// <summary>Start, once, for every behaviour that is active and enabled and not yet started; repeated for those that appear meanwhile.</summary>
        internal static void RunStarts()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                var waiting = behaviours.Where(b => b.enabledCalled && !b.started && !b.isDestroyed).ToList();
                if (waiting.Count == 0) return;
                foreach (var b in waiting)
                {
                    if (!b.enabledCalled || b.started || b.isDestroyed || b.pendingDestroy) continue;
                    b.started = true;
                    Send(b, b.messages.Start);
                }
            }
        }

        /// <summary>Update or LateUpdate for every started behaviour that is active, enabled and not being destroyed.</summary>
        internal static void RunUpdates(bool late)
        {
            foreach (var b in behaviours.ToArray())
            {
                var method = late ? b.messages.LateUpdate : b.messages.Update;
                if (method != null && b.enabledCalled && b.started && !b.isDestroyed && !b.pendingDestroy && !b.gameObject.pendingDestroy)
                    Send(b, method);
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj is null || obj.isDestroyed) return;
            if (obj is GameObject g) foreach (var x in Subtree(g)) x.pendingDestroy = true;
            if (obj is Behaviour b) b.pendingDestroy = true;
            destroyQueue.Add(obj);
        }

        internal static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.isDestroyed) return;
            if (obj is GameObject g) { DestroyObjects(new[] { g }); return; }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is Component c)
            {
                if (c is Behaviour b) Shutdown(new[] { b });
                c.gameObject.components.Remove(c);
            }
            obj.isDestroyed = true;
            behaviours.RemoveAll(x => x.isDestroyed);
        }

        /// <summary>Destroys whole hierarchies: OnDisable for all of them first, then OnDestroy, then they are gone.</summary>
        internal static void DestroyObjects(IEnumerable<GameObject> roots)
        {
            var all = roots.SelectMany(Subtree).Where(g => !g.isDestroyed).Distinct().ToList();
            var set = new HashSet<GameObject>(all);
            foreach (var go in all) go.pendingDestroy = true;
            Shutdown(all.SelectMany(go => go.components).OfType<Behaviour>().ToList());
            foreach (var go in all)
            {
                var p = go.transform.parent;
                if (p != null && !set.Contains(p.gameObject)) p.children.Remove(go.transform);
                foreach (var c in go.components) c.isDestroyed = true;
                go.isDestroyed = true;
            }
            objects.RemoveAll(x => x.isDestroyed);
            behaviours.RemoveAll(x => x.isDestroyed);
        }

        static void Shutdown(IList<Behaviour> list)
        {
            foreach (var b in list)
            {
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (!b.enabledCalled) continue;
                b.enabledCalled = false;
                Send(b, b.messages.OnDisable);
            }
            foreach (var b in list)
                if (b.awoken) Send(b, b.messages.OnDestroy);
        }

        /// <summary>Forgets every object (Player.Reset): all are destroyed with their messages.</summary>
        internal static void Clear()
        {
            destroyQueue.Clear();
            DestroyObjects(objects.Where(g => g.transform.parent == null).ToList());
            objects.Clear();
            behaviours.Clear();
            destroyQueue.Clear();
            deferDepth = 0;
        }
    }
}
