// The client's main thread in the tests that include tests/Shared, as the player's loop runs it.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Fenverel.Core.Net;
using UnityEngine;
using Xunit;

namespace Fenverel.Tests
{
    public static class FrameLoop
    {
        /// <summary>Runs <paramref name="body"/> on a stand-in main thread, pumping frames and sockets as the app's
        /// Update does (after <paramref name="eachFrame"/>), until it ends or <paramref name="seconds"/> pass.</summary>
        public static T Frames<T>(Func<Awaitable<T>> body, Action eachFrame = null, int seconds = 20)
        {
            T result = default;
            Exception error = null;
            var done = false;
            var thread = new Thread(() =>
            {
                StubLoop.Install();
                Start();
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (!done && DateTime.UtcNow < until)
                {
                    eachFrame?.Invoke();
                    StubLoop.RunFrame();
                    SocketIo.PumpAll();
                    Thread.Sleep(2);
                }
                async void Start()
                {
                    try { result = await body(); }
                    catch (Exception e) { error = e; }
                    finally { done = true; }
                }
            });
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Throw(error);
            Assert.True(done, "not done within " + seconds + " s");
            return result;
        }

        public static void Frames(Func<Awaitable> body, int seconds = 20) => Frames(async () => { await body(); return true; }, null, seconds);
    }
}
