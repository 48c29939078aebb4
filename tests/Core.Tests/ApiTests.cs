/*
 * Runs Api calls against a real HTTP listener on the loopback address, and each fact swaps in its
 * own Handler. LocalServer picks a free port and starts a background thread that answers requests,
 * then points KK_API at that port and runs the startup methods. ApiTests shares that one fixture
 * across its facts. Run pumps StubLoop frames until an Awaitable finishes, so the calls advance
 * without a real player loop. The facts cover one refresh shared by two refused calls, a refused
 * refresh ending the session, and offline reads served from the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;
using Xunit;

namespace Fenverel.CoreTests;

/// A server on 127.0.0.1 that the app reaches the way a dev build does (KK_API), answering
/// through whatever Handler the running test sets.
public sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    public Func<HttpListenerRequest, (int status, string body)> Handler = _ => (404, "{}");

    public LocalServer()
    {
        // Port 0 lets the system choose a free port, which is read and released so HttpListener
        // can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();

        // A Guid-named temp folder per fixture keeps files written in one run apart from those of
        // the next.
        StubLoop.DataFolder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("KK_API", "http://127.0.0.1:" + port);
        // The player's start runs the load-time methods, which read KK_API.
        StubLoop.RunStartupBeforeScene();
    }

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            // GetContext throws once Dispose stops the listener, and returning then ends the
            // serving thread.
            try { c = _listener.GetContext(); } catch (Exception) { return; }
            // Handler is read again for each request, so when a fact assigns it, every later reply
            // follows the new handler.
            var (status, body) = Handler(c.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    public void Dispose() { _listener.Stop(); }
}

public class ApiTests : IClassFixture<LocalServer>
{
    readonly LocalServer _server;

    public ApiTests(LocalServer server) { _server = server; }

    static T Run<T>(Awaitable<T> a)
    {
        // Twenty seconds of wall time bound a call that never completes, which then throws instead
        // of spinning forever.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!a.IsCompleted)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            // The Awaitable is checked only between stub frames, and the one-millisecond sleep
            // gives the listener thread time to answer.
            StubLoop.RunFrame();
            Thread.Sleep(1);
        }
        return a.GetAwaiter().GetResult();
    }

    [Fact]
    public void TwoCallsRefusedWith401ShareOneRefreshThenReplay()
    {
        int refreshes = 0;
        _server.Handler = r =>
        {
            if (r.Url.AbsolutePath == "/auth/refresh")
            {
                Interlocked.Increment(ref refreshes);
                // The 200 ms delay keeps the refresh in flight while the second refused call
                // arrives. The count of 1 below then shows that both calls joined a single
                // refresh.
                Thread.Sleep(200);
                return (200, "{\"accessToken\":\"new\",\"refreshToken\":\"r2\"}");
            }
            // Only the refreshed token is accepted, and the old one gets 401, which sends both
            // calls down the refresh path.
            return r.Headers["Authorization"] == "Bearer new" ? (200, "{\"name\":\"Sara\"}") : (401, "{\"key\":\"TOKEN_EXPIRED\"}");
        };
        Tokens.UseInMemory("old", "r1");

        var a = Api.Get("/profile/me");
        var b = Api.Post("/profile/touch");
        var first = Run(a);
        var second = Run(b);

        Assert.True(first.Ok);
        Assert.Equal("Sara", JsonRead.Str(first.Map, "name"));
        Assert.True(second.Ok);
        Assert.Equal(1, refreshes);
        Assert.Equal("new", Tokens.Access);
        Assert.Equal("r2", Tokens.Refresh);
    }

    [Fact]
    public void RefreshRefusedWith401EndsTheSession()
    {
        // Every path, /auth/refresh included, answers 401, so the refresh itself is refused.
        _server.Handler = r => (401, "{}");
        Tokens.UseInMemory("old", "r1");

        var result = Run(Api.Get("/profile/me"));

        Assert.Equal(ApiFailure.Unauthorized, result.Failure);
        Assert.False(Tokens.SignedIn);
    }

    [Fact]
    public void GetWhileOfflineIsServedFromTheCacheAndOthersAreRefused()
    {
        int hits = 0;
        _server.Handler = r => { Interlocked.Increment(ref hits); return (200, "{\"coins\":5}"); };
        Tokens.UseInMemory(null, null);
        // Cached replies are stored under the owner u1.
        ResponseCache.Owner = () => "u1";
        // This online GET is the only request that reaches the server, and its body fills the
        // cache.
        Assert.True(Run(Api.Get("/wallet/me")).Ok);

        // Simulate(true) makes Connectivity report offline. The finally block turns it back so
        // later facts run online.
        Connectivity.Simulate(true);
        try
        {
            var kept = Run(Api.Get("/wallet/me"));
            var refused = Run(Api.Get("/rooms/mine"));

            Assert.True(kept.Ok);
            Assert.True(kept.Stale);
            Assert.Equal(5, JsonRead.Int(kept.Map, "coins"));
            Assert.True(refused.NoInternet);
            // hits stays 1: the offline GET came from the cache, and the refused GET never reached
            // the server.
            Assert.Equal(1, hits);
        }
        finally { Connectivity.Simulate(false); }
    }
}
