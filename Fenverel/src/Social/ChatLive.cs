/*
 * Wraps one socket on the /chat namespace and turns its message and removed events into typed
 * events for the surface. Each handler captures the socket it was attached to and does nothing
 * once that socket is no longer current or the wrapper is disposed. A refusal tears the socket
 * down and hands off to Renew, which renews the token and calls Connect again. Two flags decide
 * whether the next completed connect raises Resync.
 */
using System;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Social
{
    /// <summary>
    /// The <c>/chat</c> socket: arrivals and deletions.
    ///
    /// Closing the surface disposes the socket. Every event checks that it comes from the
    /// current socket, a refused handshake renews the token with bounded backoff, and no
    /// reconnect is made while the service is unavailable.
    /// </summary>
    public sealed class ChatLive : IDisposable
    {
        /// <summary>
        /// Null before Start, after Dispose, after a refusal, or when SocialApi.Socket returned
        /// null; Started reads it.
        /// </summary>
        private SocketIo _socket;
        private bool _disposed;

        /// <summary>
        /// The number of refusals that are renewed at once; after these, renewals pause
        /// between attempts.
        /// </summary>
        private const int QuickRenewals = 3;

        // True once a connection has come up at least once: a later connect is a
        // reconnect and the caller must resync.
        private bool _wasUp;

        // True while messages may have been missed — set when the socket drops or is
        // refused, cleared by the next connect to complete.
        private bool _missed;

        /// <summary>
        /// Counts refusals since the last completed connect; OnConnected resets it, so backoff
        /// starts over after any success.
        /// </summary>
        private int _refusals;

        public event Action<ChatMessage> Message;
        public event Action<string> Removed;

        /// <summary>
        /// Connected after a gap: anything sent meanwhile arrived nowhere, so the caller
        /// reloads.
        /// </summary>
        public event Action Resync;

        /// <summary>
        /// True once the socket exists. Lets the caller retry without opening a second one.
        /// </summary>
        public bool Started => _socket != null;

        /// <summary>
        /// Open the socket if it is not open. A no-op once started and after dispose, so
        /// the surface's login hook can call it unconditionally.
        /// </summary>
        public void Start()
        {
            if (_disposed || _socket != null) return;
            Connect();
        }

        private void Connect()
        {
            // If no socket is returned, _socket stays null and nothing is attached, so a later
            // Start tries again.
            var socket = SocialApi.Socket("/chat");
            _socket = socket;
            if (socket == null) return;

            socket.OnConnected += () =>
            {
                // Comparing the captured socket with _socket ignores events from a socket that
                // Renew or Dispose has already let go.
                if (_disposed || socket != _socket) return;
                _refusals = 0;
                // Resync on a reconnect, or when messages may have been missed. Never on
                // the initial connect: the surface loads its first page itself.
                var reconnect = _wasUp || _missed;
                _wasUp = true;
                _missed = false;
                if (reconnect) Resync?.Invoke();
            };

            socket.OnDisconnected += () =>
            {
                if (!_disposed && socket == _socket) _missed = true;
            };

            // The refused socket is passed along, so Renew can tell whether it is still the
            // current one.
            socket.OnRefused += reason => Renew(socket, reason);

            socket.On("message", raw =>
            {
                if (_disposed || socket != _socket) return;
                // A payload that does not parse into a message is dropped without raising an
                // event.
                var message = SocialJson.Chat(raw);
                if (message != null) Message?.Invoke(message);
            });

            socket.On("removed", raw =>
            {
                if (_disposed || socket != _socket) return;
                // A removal without a readable id is dropped without raising an event.
                var id = SocialJson.Text(SocialJson.Map(raw), "id");
                if (id != null) Removed?.Invoke(id);
            });

            socket.Connect();
        }

        private async void Renew(SocketIo refused, string reason)
        {
            Debug.LogWarning($"[Chat] socket refused: {reason}");

            // Clears _socket only if no newer socket has replaced the refused one.
            if (_socket == refused) _socket = null;
            refused.Dispose();
            _missed = true;

            // Example: refusals 1 to 3 renew at once; the fourth waits RenewBackoff(1) and the
            // fifth RenewBackoff(2).
            var attempt = ++_refusals;

            try
            {
                // Renew at once for the first few refusals, and only then pause between
                // attempts, so a permanently expired token is not retried without bound.
                if (attempt > QuickRenewals)
                    await Awaitable.WaitForSecondsAsync(
                        MajlisErrors.RenewBackoff(attempt - QuickRenewals));

                // Rechecked after the wait: a dispose, a socket opened meanwhile by Start, or an
                // unavailable service ends the attempt without renewing.
                if (_disposed || _socket != null || !SocialApi.Available) return;

                await SocialApi.RenewToken();
            }
            catch (Exception e)
            {
                // A failed wait or renewal is only logged; the connect below is still tried if the
                // checks pass.
                Debug.LogWarning($"[Chat] renew: {e.Message}");
            }

            // Checked again because the renewal can outlast a dispose or a Start.
            if (_disposed || _socket != null || !SocialApi.Available) return;

            Connect();
        }

        public void Dispose()
        {
            _disposed = true;
            // Clearing the events drops the surface's handlers; handlers already attached to the
            // socket also check _disposed.
            Message = null;
            Removed = null;
            Resync = null;
            if (_socket == null) return;
            _socket.Dispose();
            _socket = null;
        }
    }
}
