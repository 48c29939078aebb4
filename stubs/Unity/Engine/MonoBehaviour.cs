// Stand-in for UnityEngine.MonoBehaviour: message lifecycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and coroutines.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, startQueued;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> messages = new ConcurrentDictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Find(Type type, string name, int argc) => messages.GetOrAdd((type, name, argc), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // A message takes the value it carries (OnApplicationPause/Focus) or no parameters; other overloads are not messages.
                var candidates = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == key.Item2 && !x.IsGenericMethod).ToList();
                var m = candidates.FirstOrDefault(x => x.GetParameters().Length == key.Item3) ?? candidates.FirstOrDefault(x => x.GetParameters().Length == 0);
                if (m != null) return m;
            }
            return null;
        });

        internal object Send(string message, params object[] args)
        {
            var m = Find(GetType(), message, args.Length);
            if (m == null) return null;
            var wanted = m.GetParameters();
            if (wanted.Length == 1 && !wanted[0].ParameterType.IsInstanceOfType(args[0])) return null;
            try { return m.Invoke(this, wanted.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); return null; }
        }

        internal void DoAwake()
        {
            awoken = true;
            StubLoop.Register(this);
            Send("Awake");
            if (!destroyed && enabled && gameObject.activeInHierarchy) DoEnable();
        }

        internal void DoEnable()
        {
            Send("OnEnable");
            if (!started && !startQueued) { startQueued = true; StubLoop.QueueStart(this); }
        }

        internal void DoDisable()
        {
            Send("OnDisable");
        }

        internal void RunStart()
        {
            if (started || destroyed) return;
            started = true;
            if (Send("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        internal void DoDestroy()
        {
            if (destroyed) return;
            if (awoken)
            {
                if (enabled && gameObject.activeInHierarchy) DoDisable();
                Send("OnDestroy");
            }
            StopAllCoroutines();
            StubLoop.Unregister(this);
            destroyed = true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in coroutines.ToArray()) if (co.Root == routine) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToArray()) co.Stop();
        }

        public void Invoke(string methodName, float time) => StubLoop.After(time, () => { if (this) Send(methodName); });
        /// <summary>
        /// Has an empty body in this stub, so calls already scheduled through Invoke still run when
        /// their delay expires. Unity's CancelInvoke cancels every pending Invoke on the behaviour.
        /// </summary>
        public void CancelInvoke() { }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal bool Done;
        Func<bool> waitingFor;
        internal bool AtEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            if (Done) return;
            Done = true;
            owner.coroutines.Remove(this);
        }

        // Called by the loop each frame (normal pass) or at end of frame (endOfFrame pass).
        internal void Tick(bool endOfFrame)
        {
            if (Done || AtEndOfFrame != endOfFrame) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (waitingFor != null && !waitingFor()) return;
            Step();
        }

        internal void Step()
        {
            waitingFor = null;
            AtEndOfFrame = false;
            while (!Done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); Stop(); return; }
                if (Done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        int frame = Time.frameCount;
                        waitingFor = () => Time.frameCount > frame;
                        return;
                    case WaitForSeconds w:
                        float until = Time.time + w.seconds;
                        waitingFor = () => Time.time >= until;
                        return;
                    case WaitForEndOfFrame _:
                        AtEndOfFrame = true;
                        return;
                    case Coroutine other:
                        waitingFor = () => other.Done;
                        return;
                    case AsyncOperation op:
                        waitingFor = () => op.isDone;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        int f = Time.frameCount;
                        waitingFor = () => Time.frameCount > f;
                        return;
                }
            }
        }
    }
}
