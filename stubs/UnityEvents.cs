// Stand-in for the Unity engine: UnityEngine.Events. Listeners are plain delegates, called in the order
// they were added, on a copy of the list (a listener added during Invoke waits for the next Invoke).
// An exception from a listener goes to the caller of Invoke, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        List<Delegate> calls = new List<Delegate>();

        protected void AddCall(Delegate call) { if (call != null) calls.Add(call); }
        protected Delegate[] Calls => calls.ToArray();
        public void RemoveAllListeners() => calls.Clear();

        /// <summary>A copy of this event whose listeners went through remap (used by Instantiate).</summary>
        internal UnityEventBase CloneWith(Func<Delegate, Delegate> remap)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.calls = calls.Select(remap).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void Invoke() { foreach (UnityAction call in Calls) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls) call(arg0); }
    }
}
