// Stand-in for UnityEngine.Awaitable, Awaitable<T>, AwaitableCompletionSource(<T>) and AsyncOperation, completed by the player loop.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;
        public bool isDone { get; private set; }
        public float progress { get; protected set; }
        /// <summary>
        /// Finish does not consult this flag, so an operation completes either way; in Unity, false
        /// holds a scene load at progress 0.9 with isDone staying false.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        internal static AsyncOperation Done() { var op = new AsyncOperation(); op.Finish(); return op; }

        // Marks the operation done; handlers run on the main thread.
        internal void Finish()
        {
            if (StubLoop.IsMainThread) Complete();
            else StubLoop.Post(Complete);
        }

        void Complete()
        {
            if (isDone) return;
            progress = 1f;
            isDone = true;
            var h = completedHandlers;
            completedHandlers = null;
            h?.Invoke(this);
        }

        public AwaitableAwaiter GetAwaiter() => Awaitable.FromAsyncOperation(this).GetAwaiter();
    }

    public struct AwaitableAwaiter : ICriticalNotifyCompletion
    {
        readonly Awaitable owner;
        internal AwaitableAwaiter(Awaitable owner) { this.owner = owner; }
        public bool IsCompleted => owner.IsCompleted;
        public void OnCompleted(Action continuation) => owner.Continue(continuation);
        public void UnsafeOnCompleted(Action continuation) => owner.Continue(continuation);
        public void GetResult() => owner.Result();
    }

    /// <summary>
    /// Each Awaitable here is a fresh object that keeps its outcome and accepts several
    /// continuations, while Unity pools Awaitables and allows each to be awaited only once.
    /// </summary>
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        readonly object gate = new object();
        bool done;
        ExceptionDispatchInfo error;
        Action continuation;
        Action<Action> scheduler;
        CancellationTokenRegistration registration;
        internal IAsyncStateMachine StateMachine;

        internal Awaitable() { }

        public bool IsCompleted { get { lock (gate) return done && scheduler == null; } }

        public AwaitableAwaiter GetAwaiter() => new AwaitableAwaiter(this);

        internal void Continue(Action c)
        {
            Action run = null;
            lock (gate)
            {
                if (scheduler != null) { var s = scheduler; scheduler = null; s(c); return; }
                if (done) run = c; else continuation += c;
            }
            run?.Invoke();
        }

        internal bool TryComplete(Exception e)
        {
            Action run;
            lock (gate)
            {
                if (done) return false;
                done = true;
                if (e != null) error = ExceptionDispatchInfo.Capture(e);
                run = continuation;
                continuation = null;
            }
            registration.Dispose();
            run?.Invoke();
            return true;
        }

        internal void Result() => error?.Throw();

        public void Cancel() => TryComplete(new OperationCanceledException());

        internal void WatchCancel(CancellationToken token)
        {
            if (!token.CanBeCanceled) return;
            if (token.IsCancellationRequested) { TryComplete(new OperationCanceledException(token)); return; }
            registration = token.Register(() => TryComplete(new OperationCanceledException(token)));
        }

        internal static Awaitable Completed() { var a = new Awaitable(); a.TryComplete(null); return a; }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.WatchCancel(cancellationToken);
            StubLoop.NextFrame(() => a.TryComplete(null));
            return a;
        }

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.WatchCancel(cancellationToken);
            StubLoop.After(seconds, () => a.TryComplete(null));
            return a;
        }

        public static Awaitable FromAsyncOperation(AsyncOperation op, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.WatchCancel(cancellationToken);
            op.completed += _ => a.TryComplete(null);
            return a;
        }

        public static Awaitable MainThreadAsync()
        {
            if (StubLoop.IsMainThread) return Completed();
            var a = Completed();
            a.scheduler = c => StubLoop.Post(c);
            return a;
        }

        public static Awaitable BackgroundThreadAsync()
        {
            var a = Completed();
            a.scheduler = c => ThreadPool.QueueUserWorkItem(_ => c());
            return a;
        }
    }

    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T>
    {
        internal readonly Awaitable core = new Awaitable();
        T value;

        internal Awaitable() { }

        public bool IsCompleted => core.IsCompleted;
        public Awaiter GetAwaiter() => new Awaiter(this);
        public void Cancel() => core.Cancel();

        internal bool TrySet(T result) { lock (core) { if (core.IsCompleted) return false; value = result; } return core.TryComplete(null); }

        internal T Result() { core.Result(); return value; }

        public struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Awaitable<T> owner;
            internal Awaiter(Awaitable<T> owner) { this.owner = owner; }
            public bool IsCompleted => owner.IsCompleted;
            public void OnCompleted(Action continuation) => owner.core.Continue(continuation);
            public void UnsafeOnCompleted(Action continuation) => owner.core.Continue(continuation);
            public T GetResult() => owner.Result();
        }
    }

    public class AwaitableCompletionSource
    {
        public Awaitable Awaitable { get; private set; } = new Awaitable();
        public void SetResult() { if (!TrySetResult()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetCanceled() { if (!TrySetCanceled()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetException(Exception exception) { if (!TrySetException(exception)) throw new InvalidOperationException("Awaitable already completed"); }
        public bool TrySetResult() => Awaitable.TryComplete(null);
        public bool TrySetCanceled() => Awaitable.TryComplete(new OperationCanceledException());
        public bool TrySetException(Exception exception) => Awaitable.TryComplete(exception);
        public void Reset() => Awaitable = new Awaitable();
    }

    public class AwaitableCompletionSource<T>
    {
        public Awaitable<T> Awaitable { get; private set; } = new Awaitable<T>();
        public void SetResult(in T value) { if (!TrySetResult(value)) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetCanceled() { if (!TrySetCanceled()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetException(Exception exception) { if (!TrySetException(exception)) throw new InvalidOperationException("Awaitable already completed"); }
        public bool TrySetResult(in T value) => Awaitable.TrySet(value);
        public bool TrySetCanceled() => Awaitable.core.TryComplete(new OperationCanceledException());
        public bool TrySetException(Exception exception) => Awaitable.core.TryComplete(exception);
        public void Reset() => Awaitable = new Awaitable<T>();
    }

    public struct AwaitableAsyncMethodBuilder
    {
        Awaitable task;

        public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { task = new Awaitable() };
        public Awaitable Task => task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => task.TryComplete(null);
        public void SetException(Exception exception) => Fail(task, exception);

        internal static void Fail(Awaitable task, Exception exception) => task.TryComplete(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            var sm = Box(ref stateMachine);
            awaiter.OnCompleted(sm.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            var sm = Box(ref stateMachine);
            awaiter.UnsafeOnCompleted(sm.MoveNext);
        }

        IAsyncStateMachine Box<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (task.StateMachine == null) task.StateMachine = stateMachine;
            return task.StateMachine;
        }
    }

    public struct AwaitableAsyncMethodBuilder<T>
    {
        Awaitable<T> task;

        public static AwaitableAsyncMethodBuilder<T> Create() => new AwaitableAsyncMethodBuilder<T> { task = new Awaitable<T>() };
        public Awaitable<T> Task => task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T result) => task.TrySet(result);
        public void SetException(Exception exception) => AwaitableAsyncMethodBuilder.Fail(task.core, exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (task.core.StateMachine == null) task.core.StateMachine = stateMachine;
            awaiter.OnCompleted(task.core.StateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (task.core.StateMachine == null) task.core.StateMachine = stateMachine;
            awaiter.UnsafeOnCompleted(task.core.StateMachine.MoveNext);
        }
    }
}
