/*
 * Keeps the server told, once at the start and then every IntervalSeconds, that a tournament board
 * is still on screen. Track hands out tickets and starts the tournament's loop if it isn't
 * running; each round Run asks tickets through Ping until one is present, and Ping fires an
 * unawaited Send. The Loops entry is removed by the last Dispose, or by Run as it exits if it was
 * still running.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Tournaments
{
    // Tells the server that somebody on this device can still see a tournament's board.
    //
    // There is one loop per tournament, shared by every ticket. It beats every IntervalSeconds for as
    // long as a ticket is held.
    public static class CompetitionPresence
    {
        public const float IntervalSeconds = 60f;
        static readonly Dictionary<string, Loop> Loops              = new();
        /// <summary>
        /// An id is added each time a beat is actually sent, whether or not the server call later
        /// succeeds.
        /// </summary>
        public static readonly List<string> Sent = new();
        /// <summary>
        /// When false, Run makes a single round and exits without waiting.
        /// </summary>
        public static bool Wait = true;

        sealed class Loop
        {
            public bool Running;
            public readonly List<Ticket> Tickets = new();
        }

        public static IDisposable Track(string id, ICompetitionsGateway gateway, Func<bool> registered)
        {
            // An empty id or a missing gateway gets a ticket with a null id, so its Dispose does
            // nothing and nothing is sent for it.
            if (string.IsNullOrEmpty(id) || gateway == null)
                return new Ticket(null, null, null);
            if (!Loops.TryGetValue(id, out var loop)) Loops[id] = loop = new Loop();
            var ticket = new Ticket(id, gateway, registered);
            loop.Tickets.Add(ticket);
            // A fresh loop beats on its first round, so only a ticket joining a running loop needs
            // its own immediate ping.
            if (!loop.Running) Run(id, loop);
            // Anyone who can see the board is here. Don't make them wait out the interval.
            else Ping(id, ticket);
            return ticket;
        }

        // Beats at once, without waiting for the interval.
        public static void Now(string id)
        {
            if (id == null || !Loops.TryGetValue(id, out var loop)) return;
            foreach (var t in loop.Tickets)
                if (Ping(id, t)) return;
        }

        static async void Run(string id, Loop loop)
        {
            loop.Running = true;
            try
            {
                while (loop.Tickets.Count > 0)
                {
                    // Tickets are copied each round because the list can change across the await.
                    // If the last ticket is disposed during the wait, the next check sees zero and
                    // the loop ends.
                    foreach (var t in loop.Tickets.ToArray())
                        if (Ping(id, t)) break;           // one fetch covers every screen that can see the board
                    if (!Wait) break;
                    await Awaitable.WaitForSecondsAsync(IntervalSeconds);
                }
            }
            catch (Exception e) { Debug.LogWarning($"[CompetitionPresence] {e.Message}"); }
            finally
            {
                loop.Running = false;
                // Dispose leaves the entry alone while Running, so it is dropped here. If tickets
                // remain because Wait was false, the next Track finds the loop stopped and runs it
                // again.
                if (loop.Tickets.Count == 0) Loops.Remove(id);
            }
        }

        // True while somebody can still see the board.
        static bool Ping(string id, Ticket t)
        {
            bool here;
            // A null callback counts as present, and one that throws counts as absent.
            try   { here = t.Registered == null || t.Registered(); }
            catch (Exception) { here = false; }
            if (!here || t.Gateway == null) return false;
            Sent.Add(id);
            Send(t.Gateway, id);
            return true;
        }

        // Fire and forget, and never a throw.
        static async Awaitable Send(ICompetitionsGateway g, string id)
        {
            try   { await g.Present(id); }
            catch (Exception e) { Debug.LogWarning($"[CompetitionPresence] present: {e.Message}"); }
        }

        sealed class Ticket : IDisposable
        {
            public readonly ICompetitionsGateway Gateway;
            public readonly Func<bool> Registered;
            string _id;
            public Ticket(string id, ICompetitionsGateway gateway, Func<bool> registered)
            { _id = id; Gateway = gateway; Registered = registered; }
            public void Dispose()
            {
                if (_id == null) return;
                if (Loops.TryGetValue(_id, out var loop))
                {
                    loop.Tickets.Remove(this);
                    if (loop.Tickets.Count == 0 && !loop.Running) Loops.Remove(_id);
                }
                _id = null;
            }
        }
    }
}
