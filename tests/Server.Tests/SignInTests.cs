// Drives the project's own Api, Tokens and SocketIo against the GameServer stand-in on a free loopback port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fenverel.Core.Net;
using Fenverel.GameServer;
using Fenverel.Tests;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using Xunit;
using static Fenverel.Tests.FrameLoop;

namespace Fenverel.Server.Tests
{
    /// <summary>The server in-process with a clock the tests can move, and the client pointed at it (KK_API).</summary>
    public sealed class ServerFixture : GameServerFixture
    {
        // What the player runs at start for the client's address ([RuntimeInitializeOnLoadMethod]).
        public ServerFixture() => StubLoop.RunStartupBeforeScene();
    }

    /// <summary>
    /// xUnit builds one ServerFixture for the whole class and a new SignInTests for each test, so
    /// the server, its clock shift and its console output carry over from test to test.
    /// </summary>
    public sealed class SignInTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture _server;

        public SignInTests(ServerFixture server)
        {
            _server = server;
            // Each test starts from the real clock, because the expired-token test moves the
            // server's clock forward; without this reset, tokens issued in later tests could be
            // judged expired.
            _server.Shift = TimeSpan.Zero;
            // Runs before every test, so no test starts from a session that an earlier test left
            // in Tokens.
            Tokens.Clear();
        }

        /// <summary>
        /// Builds the JSON-style body that Api and SocketIo take. ToDictionary throws
        /// ArgumentException if the same key is passed twice.
        /// </summary>
        static Dictionary<string, object> Body(params (string key, object value)[] pairs)
        {
            return pairs.ToDictionary(p => p.key, p => p.value);
        }

        /// <summary>Signs in as this device's guest and keeps the session; answers the user id.</summary>
        static async Awaitable<string> Guest()
        {
            var r = await Api.Post("/auth/guest", Body(("deviceId", Tokens.DeviceId)));
            // Saves the new pair through Tokens, so later Api calls in the same Frames go out as
            // this guest. The "as string" casts give null if the server answers with a different
            // type.
            Tokens.Save(r.Map["accessToken"] as string, r.Map["refreshToken"] as string);
            // The user object comes back as a nested dictionary; the cast throws if "user" is
            // anything else.
            return ((Dictionary<string, object>)r.Map["user"])["id"] as string;
        }

        /// <summary>
        /// Auth data for a SocketIo connection. The method has no await, and each socket takes it
        /// through a lambda, so the token is read when the lambda is called, not when the socket is
        /// built.
        /// </summary>
        static async Awaitable<Dictionary<string, object>> Auth(string token)
        {
            return Body(("token", token));
        }

        [Fact]
        public void Guest_sign_in_opens_a_session_that_reads_its_own_profile()
        {
            // Guest and the profile read run in one Frames, so the Get carries the session that
            // Guest has just saved.
            var (id, me) = Frames(async () =>
            {
                var id = await Guest();
                return (id, await Api.Get("/users/me"));
            });
            Assert.True(me.Ok);
            Assert.Equal(id, me.Map["id"]);
        }

        [Fact]
        public void Otp_sign_in_refuses_a_wrong_code_then_takes_the_right_one()
        {
            const string phone = "+966501234567";
            Assert.True(Frames(() => Api.Post("/auth/otp/request", Body(("phone", phone)))).Ok);
            // Reads the code from the fixture's captured console. The request above must have
            // succeeded for a matching line to exist.
            var code = _server.LastCode(phone);
            // Keeps the first five digits and turns the sixth digit up by one, wrapping around, so
            // the wrong code differs from the right one in exactly one place. For example, 123459
            // becomes 123450.
            var wrongCode = code.Substring(0, 5) + (char)('0' + (code[5] - '0' + 1) % 10);

            // The wrong code is tried first, so the test also shows that a refused attempt does
            // not spend the right code.
            var wrong = Frames(() => Api.Post("/auth/otp/verify", Body(("phone", phone), ("code", wrongCode), ("deviceId", Tokens.DeviceId))));
            var right = Frames(() => Api.Post("/auth/otp/verify", Body(("phone", phone), ("code", code), ("deviceId", Tokens.DeviceId))));

            Assert.Equal(ApiFailure.Unauthorized, wrong.Failure);
            Assert.Equal("OTP_INVALID", wrong.Key);
            Assert.True(right.Ok);
            Assert.Equal(phone, ((Dictionary<string, object>)((Dictionary<string, object>)right.Map["user"])["linked"])["phone"]);
        }

        [Fact]
        public void An_expired_access_token_is_refreshed_and_the_call_replayed()
        {
            Frames(Guest);
            var (access, refresh) = (Tokens.Access, Tokens.Refresh);
            // The fixture's clock returns UtcNow + Shift. Moving it one second past the access
            // lifetime (for example 901 s for a 900 s lifetime) expires the access token but,
            // judging by the asserts, not the refresh token.
            _server.Shift = TimeSpan.FromSeconds(_server.App.Services.GetRequiredService<ServerOptions>().AccessSeconds + 1);

            // The call is expected to be refreshed and replayed inside Api. The asserts then check
            // that the access and refresh tokens were both replaced.
            var wallet = Frames(() => Api.Get("/wallet/me"));

            Assert.True(wallet.Ok);
            Assert.NotEqual(access, Tokens.Access);
            Assert.NotEqual(refresh, Tokens.Refresh);
        }

        [Fact]
        public void A_session_ended_on_the_server_signs_the_client_out()
        {
            var me = Frames(async () =>
            {
                await Guest();
                // Logs out on the server while the client keeps its tokens, so the Get that
                // follows is the first to learn that the session has ended.
                await Api.Post("/auth/logout");
                return await Api.Get("/users/me");
            });
            Assert.Equal(401, me.Status);
            Assert.False(Tokens.SignedIn);
        }

        [Fact]
        public void A_socket_joins_with_its_token_and_gets_the_ack()
        {
            // The handler is registered on the shared server, so it stays in place for the rest of
            // the class. It echoes the socket's user id and the number it was sent.
            _server.App.Services.GetRequiredService<SocketIoServer>().On("/game", "whoami",
                (client, data) => Task.FromResult<object>(new { userId = client.UserId, n = (int)data["n"] }));
            var (id, answer) = Frames(async () =>
            {
                var id = await Guest();
                var io = new SocketIo(ApiConfig.BaseUrl, "/game", () => Auth(Tokens.Access));
                io.Connect();
                while (!io.Connected) await Awaitable.NextFrameAsync();
                var answer = await io.EmitAck("whoami", Body(("n", 7)));
                io.Dispose();
                return (id, answer as Dictionary<string, object>);
            });
            Assert.Equal(id, answer["userId"]);
            // Convert.ToInt32 accepts whichever numeric type the decoded ack carries.
            Assert.Equal(7, Convert.ToInt32(answer["n"]));
        }

        [Fact]
        public void A_socket_with_a_bad_token_is_refused()
        {
            var refusal = Frames(async () =>
            {
                string refused = null;
                var io = new SocketIo(ApiConfig.BaseUrl, "/game", () => Auth("not-a-token"));
                io.OnRefused += m => refused = m;
                io.Connect();
                while (refused == null) await Awaitable.NextFrameAsync();
                io.Dispose();
                return refused;
            });
            Assert.Contains("invalidToken", refusal);
        }
    }
}
