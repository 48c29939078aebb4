/*
 * Gives two online match types the same ICompetitionTable shape, so competition code reads player
 * count, seats, own index, round and auto-play the same way for both. Each adapter subscribes to
 * its session's update and resume-refused events in its constructor, raises them again as Changed
 * and Refused, and must be disposed to unsubscribe. The basic adapter reads the session's latest
 * view on every access, while the Bint adapter caches the last update it received, starting from
 * the session's first one.
 */
using System;
using Fenverel.Bint;
using Fenverel.Online;
using Fenverel.Table;

namespace Fenverel.Tournaments
{
    /// <summary>غلاف مباراة الطاولة الأساسية المتصلة بالخادم.</summary>
    public sealed class FenverelCompetitionTable : ICompetitionTable, IDisposable
    {
        private readonly OnlineMatchSession _s;
        private readonly TableController _c;

        public FenverelCompetitionTable(OnlineMatchSession session, TableController controller)
        {
            _s = session;
            _c = controller;
            _s.ViewApplied += OnView;
            _s.ResumeRefused += OnRefused;
        }

        private void OnView(OnlineView v) => Changed?.Invoke();
        private void OnRefused(string key) => Refused?.Invoke(key);

        private OnlineView V => _s.Latest;
        public MatchCompetition Competition => V?.Competition;
        public int Players => V == null ? 0 : V.Players.Count;
        /// <summary>
        /// No view or an index out of range gives -1 instead of throwing; otherwise the seat is
        /// taken from the view's player list as is.
        /// </summary>
        public int RelSeat(int index) => V == null || index < 0 || index >= V.Players.Count ? -1 : V.Players[index].Seat;

        /// <summary>اللاعب في الموضع الأول دائمًا، ولا موضع له في المشاهدة.</summary>
        public int MyIndex => V != null && !V.Spectator ? 0 : -1;
        public bool MeAuto => V != null && V.MeAuto;
        public int Round => V == null ? 0 : V.State.Round;
        /// <summary>
        /// Read from the session's first state, not the latest view, so it does not depend on V
        /// being set.
        /// </summary>
        public int SeatCount => _s.FirstState.Config.SeatCount;
        public bool ResumePending => _c != null && _c.ResumePending;
        public void Resume() => _c?.ResumeControl();

        public event Action Changed;
        public event Action<string> Refused;

        public void Dispose()
        {
            _s.ViewApplied -= OnView;
            _s.ResumeRefused -= OnRefused;
        }
    }

    /// <summary>غلاف مباراة البنت المتصلة بالخادم.</summary>
    public sealed class BintCompetitionTable : ICompetitionTable, IDisposable
    {
        private readonly IBintOnline _online;
        private readonly BintController _c;
        /// <summary>
        /// Seeded from online.First so the getters have data before the first Updated event.
        /// </summary>
        private BintOnlineUpdate _u;

        public BintCompetitionTable(IBintOnline online, BintController controller)
        {
            _online = online;
            _c = controller;
            _u = online.First;
            _online.Updated += OnUpdate;
            // Only a BintOnlineSession is subscribed, so other IBintOnline sources never raise
            // Refused.
            if (online is BintOnlineSession s) s.ResumeRefused += OnRefused;
        }

        private void OnUpdate(BintOnlineUpdate u)
        {
            _u = u;
            Changed?.Invoke();
        }

        private void OnRefused(string key) => Refused?.Invoke(key);

        public MatchCompetition Competition => _u?.Competition;
        public int Players => _u?.PlayerSeats == null ? 0 : _u.PlayerSeats.Length;
        public int RelSeat(int index)
        {
            if (_u?.PlayerSeats == null || index < 0 || index >= _u.PlayerSeats.Length) return -1;
            // Seats go through the controller's RelOf, unlike the basic adapter, which returns the
            // view's seat unchanged.
            return _c.RelOf(_u.PlayerSeats[index]);
        }
        /// <summary>
        /// The index of View.Me in PlayerSeats: seats [2, 0, 3] with Me 0 give 1; -1 when Me is not
        /// listed.
        /// </summary>
        public int MyIndex => _u?.PlayerSeats == null || _u.View == null ? -1 : Array.IndexOf(_u.PlayerSeats, _u.View.Me);
        public bool MeAuto => _u != null && _u.Auto;
        public int Round => _u?.View == null ? 0 : _u.View.Round;
        public int SeatCount => _c.Seats;
        /// <summary>
        /// Always false here, though Resume still forwards to the controller.
        /// </summary>
        public bool ResumePending => false;
        public void Resume() => _c.Resume();

        public event Action Changed;
        public event Action<string> Refused;

        public void Dispose()
        {
            _online.Updated -= OnUpdate;
            // The same type test as in the constructor, so exactly what was subscribed is removed.
            if (_online is BintOnlineSession s) s.ResumeRefused -= OnRefused;
        }
    }
}
