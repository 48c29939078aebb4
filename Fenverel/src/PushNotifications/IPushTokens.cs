/*
 * Contracts PushRegistrar depends on: token source, permission, server gateway and clock, so its
 * logic runs without a device or network.
 */
using System;
using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Where the push token comes from. It only obtains the token and keeps
    /// it flowing through <see cref="Refreshed"/>.
    /// </summary>
    public interface IPushTokenSource
    {
        /// <summary>
        /// Whether this build even has what pushing needs. Absent on a build
        /// without its native bridge — there must be nothing to ask then.
        /// </summary>
        bool Available { get; }

        /// <summary>
        /// Fires whenever the runtime produces a token, for as long as the
        /// process lives.
        /// </summary>
        event Action<string> Refreshed;

        /// <summary>
        /// Requests the token. A failure still reaches
        /// <paramref name="done"/>, with null.
        /// </summary>
        void Fetch(Action<string> done);
    }

    /// <summary>
    /// Restricted and NotDetermined keep the registrar polling, Denied stops it, and only
    /// Authorized leads to a token request.
    /// </summary>
    public interface IPushPermission
    {
        /// <summary>
        /// Read at the moment of the call — never a snapshot — because a later
        /// change is what the registrar waits for.
        /// </summary>
        PermissionState State { get; }
    }

    /// <summary>
    /// The registrar treats true as acceptance and files the token; false may schedule a retry.
    /// </summary>
    public interface IPushGateway
    {
        /// <summary>
        /// Reports whether the server accepted the token.
        /// </summary>
        void Register(string token, string platform, Action<bool> done);
        /// <summary>
        /// done must run even on failure, since sign-out waits on it before completing.
        /// </summary>
        void Unregister(string token, Action done);
    }

    /// <summary>
    /// Time made drivable, so tests can step an injected clock.
    /// </summary>
    public interface IPushScheduler
    {
        /// <param name="seconds">Clamped at zero; 0 means the next tick.</param>
        IDisposable After(float seconds, Action action);
    }

}
