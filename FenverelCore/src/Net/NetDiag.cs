/*
 * Keeps network incidents (a socket that went silent, an emit nobody answered, a refusal) in a
 * bounded queue until NetDiagReporter posts them. Note records a short line; Report a full
 * incident. The oldest incidents are dropped when the queue is full.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Fenverel.Core.Net
{
    public static class NetDiag
    {
        /// <summary>The most incidents held between two posts.</summary>
        public const int MaxPending = 50;

        public sealed class Incident
        {
            public string Kind;
            public string Reason;
            public double Seconds;
            public bool SocketAlive;
            public string Detail;
            public DateTime At = DateTime.UtcNow;

            public Dictionary<string, object> ToJson()
            {
                return new Dictionary<string, object>
                {
                    { "kind", Kind },
                    { "reason", Reason },
                    { "seconds", Seconds },
                    { "socketAlive", SocketAlive },
                    { "detail", Detail },
                    { "at", At.ToString("o", CultureInfo.InvariantCulture) },
                };
            }
        }

        static readonly List<Incident> Pending = new List<Incident>();

        /// <summary>Fires after an incident joins the queue.</summary>
        public static event Action IncidentQueued;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Pending.Clear(); IncidentQueued = null; }

        public static int PendingCount => Pending.Count;

        public static void Note(string kind, string detail)
        {
            Report(new Incident { Kind = kind, Detail = detail });
        }

        public static void Report(Incident incident)
        {
            if (incident == null) return;
            Debug.Log("[NetDiag] " + incident.Kind + " " + incident.Reason + " " + incident.Detail);
            Pending.Add(incident);
            Trim();
            IncidentQueued?.Invoke();
        }

        /// <summary>Hands over every pending incident and empties the queue.</summary>
        public static List<Incident> TakePending()
        {
            var batch = new List<Incident>(Pending);
            Pending.Clear();
            return batch;
        }

        /// <summary>Puts a batch that could not be sent back in front of anything newer.</summary>
        public static void Requeue(List<Incident> batch)
        {
            if (batch == null) return;
            Pending.InsertRange(0, batch);
            Trim();
        }

        static void Trim()
        {
            if (Pending.Count > MaxPending) Pending.RemoveRange(0, Pending.Count - MaxPending);
        }
    }
}
