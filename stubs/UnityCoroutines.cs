// Stand-in for the Unity engine: coroutines and yield instructions. A coroutine runs to its first yield
// when started; the player resumes it after Update (null: next frame; WaitForSeconds: on the frame
// clock; a nested IEnumerator or Coroutine: when that one ends) or after LateUpdate (WaitForEndOfFrame).
// It stops when its object is deactivated or destroyed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal Coroutine waitingOn;
        internal bool ownsWaitingOn, atEndOfFrame;
        internal int readyFrame;
        internal double readyTime;
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner.isDestroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            running.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) { co.done = true; return; }
            }
            catch (Exception e)
            {
                co.done = true;
                Debug.LogException(e);
                return;
            }
            co.waitingOn = null;
            co.ownsWaitingOn = co.atEndOfFrame = false;
            co.readyFrame = Time.frameCount + 1;
            co.readyTime = 0;
            switch (co.routine.Current)
            {
                case WaitForSeconds w: co.readyTime = Time.timeExact + w.seconds; break;
                case WaitForEndOfFrame: co.atEndOfFrame = true; co.readyFrame = Time.frameCount; break;
                case Coroutine c: co.waitingOn = c; break;
                case IEnumerator nested:
                    co.waitingOn = Start(co.owner, nested);
                    co.ownsWaitingOn = true;
                    break;
            }
        }

        /// <summary>Resumes every coroutine whose wait is over: the after-Update ones, or the end-of-frame ones.</summary>
        internal static void Resume(bool endOfFrame)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done || co.atEndOfFrame != endOfFrame) continue;
                if (co.owner.isDestroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready = co.waitingOn != null
                    ? co.waitingOn.done
                    : Time.frameCount >= co.readyFrame && Time.timeExact + 1e-6 >= co.readyTime;
                if (ready) Advance(co);
            }
            running.RemoveAll(c => c.done);
        }

        internal static void Stop(Predicate<Coroutine> which)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done || !which(co)) continue;
                co.done = true;
                for (var child = co; child.ownsWaitingOn && child.waitingOn != null; child = child.waitingOn)
                    child.waitingOn.done = true;
            }
        }

        internal static void Clear() => running.Clear();
    }
}
