// Stand-in for the Unity player loop: advances Time, runs Start/Update/LateUpdate, coroutines, Awaitables and main-thread posts once a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class StubLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<(float due, Action action)> timers = new List<(float, Action)>();
        static readonly List<(float due, Action action)> unscaledTimers = new List<(float, Action)>();
        static readonly List<(int frame, Action action)> nextFrame = new List<(int, Action)>();
        static readonly List<Action> endOfFrame = new List<Action>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly object gate = new object();
        static bool startupBeforeDone, startupAfterDone;

        /// <summary>Fired once per frame, after Update, coroutines and awaitables.</summary>
        public static event Action Tick;

        // Engine components that advance by themselves (VideoPlayer); run before scripts' Update.
        internal static event Action EngineUpdate;

        public static Thread MainThread { get; private set; }
        public static bool IsMainThread => MainThread == null || Thread.CurrentThread == MainThread;

        /// <summary>Set by Application.Quit; the player stops its loop when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        /// <summary>The user refuses the microphone (Application.HasUserAuthorization); set by a test.</summary>
        public static bool MicrophoneRefused { get; set; }

        /// <summary>Data folder holding persistentDataPath, temporaryCachePath and PlayerPrefs.</summary>
        public static string DataFolder { get; set; } = System.IO.Path.GetFullPath(Environment.GetEnvironmentVariable("FENVEREL_DATA") ?? System.IO.Path.Combine("out", "data"));

        /// <summary>Makes the calling thread the main thread and gives it Unity's synchronization context.</summary>
        public static void Install()
        {
            if (MainThread == Thread.CurrentThread) return;
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new StubSynchronizationContext());
        }

        /// <summary>Runs [RuntimeInitializeOnLoadMethod] methods of every loaded assembly up to BeforeSceneLoad, in load-type order.</summary>
        public static void RunStartupBeforeScene()
        {
            Install();
            if (startupBeforeDone) return;
            startupBeforeDone = true;
            RunStartup(t => t != RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs the AfterSceneLoad [RuntimeInitializeOnLoadMethod] methods (after the scene's Awake/OnEnable).</summary>
        public static void RunStartupAfterScene()
        {
            Install();
            if (startupAfterDone) return;
            startupAfterDone = true;
            RunStartup(t => t == RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunStartup(Func<RuntimeInitializeLoadType, bool> which)
        {
            LoadReferencedAssemblies();
            var found = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            var engine = typeof(StubLoop).Assembly.GetName().Name;
            // Only an assembly that references the engine can carry the attribute.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == engine)))
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attr;
                        try { attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(); } catch (Exception) { continue; }
                        if (attr != null && which(attr.loadType)) found.Add((attr.loadType, m));
                    }
            }
            foreach (var (_, m) in found.OrderBy(f => Order(f.type)))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static int Order(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4,
        };

        static void LoadReferencedAssemblies()
        {
            var seen = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.FullName));
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
                foreach (var name in queue.Dequeue().GetReferencedAssemblies())
                {
                    if (!seen.Add(name.FullName)) continue;
                    try { queue.Enqueue(Assembly.Load(name)); } catch (Exception) { }
                }
        }

        internal static void Register(MonoBehaviour mb) { if (!behaviours.Contains(mb)) behaviours.Add(mb); }
        internal static void Unregister(MonoBehaviour mb) { behaviours.Remove(mb); pendingStart.Remove(mb); }
        internal static void QueueStart(MonoBehaviour mb) => pendingStart.Add(mb);

        internal static void After(float seconds, Action action) { lock (gate) timers.Add((Time.time + seconds, action)); }
        internal static void AfterUnscaled(float seconds, Action action) { lock (gate) unscaledTimers.Add((Time.unscaledTime + seconds, action)); }
        internal static void NextFrame(Action action) { lock (gate) nextFrame.Add((Time.frameCount, action)); }
        internal static void EndOfFrame(Action action) { lock (gate) endOfFrame.Add(action); }

        /// <summary>Runs an action on the main thread at the next frame (immediately queued, thread-safe).</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        static void Run(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void RunPosted()
        {
            int n = posted.Count;
            while (n-- > 0 && posted.TryDequeue(out var a)) Run(a);
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (var mb in batch)
                {
                    mb.startQueued = false;
                    if (mb && mb.enabled && mb.gameObject.activeInHierarchy) mb.RunStart();
                }
            }
        }

        static void Broadcast(string message, params object[] args)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb && mb.awoken && mb.isActiveAndEnabled) mb.Send(message, args);
        }

        static List<Action> TakeDue<T>(List<(T key, Action action)> list, Func<T, bool> due)
        {
            var run = new List<Action>();
            lock (gate)
            {
                for (int i = 0; i < list.Count; i++)
                    if (due(list[i].key)) { run.Add(list[i].action); list.RemoveAt(i--); }
            }
            return run;
        }

        /// <summary>One frame: advances Time, runs Start, Update, coroutines, awaitables, LateUpdate, then Tick, then end-of-frame work.</summary>
        public static void RunFrame()
        {
            Install();
            // No FixedUpdate runs during a frame here, whereas Unity's player loop steps
            // FixedUpdate at fixed intervals before Update.
            Time.Advance();
            RunPosted();
            RunStarts();
            var engine = EngineUpdate;
            if (engine != null)
                foreach (Action h in engine.GetInvocationList()) Run(h);
            foreach (var mb in behaviours.ToArray())
                if (mb && mb.started && mb.isActiveAndEnabled) mb.Send("Update");
            foreach (var mb in behaviours.ToArray())
                if (mb && mb.gameObject != null)
                    foreach (var co in mb.coroutines.ToArray()) co.Tick(false);
            int frame = Time.frameCount;
            foreach (var a in TakeDue(nextFrame, f => f < frame)) Run(a);
            float now = Time.time, unscaled = Time.unscaledTime;
            foreach (var a in TakeDue(timers, d => d <= now)) Run(a);
            foreach (var a in TakeDue(unscaledTimers, d => d <= unscaled)) Run(a);
            RunPosted();
            RunStarts();
            foreach (var mb in behaviours.ToArray())
                if (mb && mb.started && mb.isActiveAndEnabled) mb.Send("LateUpdate");
            var tick = Tick;
            if (tick != null)
                foreach (Action h in tick.GetInvocationList()) Run(h);
            UnityEngine.Rendering.RenderPipelineManager.RaiseFrame();
            foreach (var mb in behaviours.ToArray())
                if (mb && mb.gameObject != null)
                    foreach (var co in mb.coroutines.ToArray()) co.Tick(true);
            List<Action> eof;
            lock (gate) { eof = endOfFrame.ToList(); endOfFrame.Clear(); }
            foreach (var a in eof) Run(a);
        }

        /// <summary>Sends OnApplicationPause(paused) to every active behaviour.</summary>
        public static void SendApplicationPause(bool paused) => Broadcast("OnApplicationPause", paused);

        /// <summary>Sends OnApplicationFocus(focused) to every active behaviour.</summary>
        public static void SendApplicationFocus(bool focused)
        {
            Application.focused = focused;
            Broadcast("OnApplicationFocus", focused);
        }

        /// <summary>Sends OnApplicationQuit and raises Application.quitting, as the player does when it ends.</summary>
        public static void SendApplicationQuit()
        {
            Broadcast("OnApplicationQuit");
            Application.RaiseQuitting();
            PlayerPrefs.SaveIfLoaded();
        }

        sealed class StubSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                posted.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
