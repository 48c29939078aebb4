/*
 * Tracks daily tasks, activity points and chests. A task's progress comes from the server's
 * per-task record when one exists. Otherwise it is the difference between the live counters and a
 * baseline copied at the start of the day. Every public query calls Load first, so state is read
 * lazily from PlayerPrefs and rolled over when the local day has changed. Claims are applied
 * locally at once and persisted with Save. When signed in, the server is then asked to confirm,
 * and the previous snapshot is restored if it refuses.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>每日任务 + 行动力箱。规则在 TaskDef。
    /// ProgressOf：在线 = server；离线 = 本地计数差值。claimed 为本地 set。
    /// 计数来源 = ProgressCounterStore。</summary>
    public static class DailyTasksStore
    {
        public const string PrefsKey = "progress.daily_tasks.v1";

        /// <summary>
        /// Cleared by Reset so the next query reloads from prefs. Set by Load, and also by
        /// DevFixture, which skips the prefs read.
        /// </summary>
        private static bool _loaded;
        private static int _day;
        private static ProgressCounters _baseline;   // 今日离线进度基准
        private static int _points;                  // 已领取任务累计行动力
        private static int _chests;
        // 服务端 source of truth；null = 离线（本地计数差值）
        private static Dictionary<string, ServerTask> _remote;
        private static readonly HashSet<string> Claimed = new HashSet<string>();

        public static event Action Changed;
        /// <summary>
        /// Local calendar day as a count of days since 1970-01-01, so 2 January 1970 gives 1. A
        /// change in this value is what RollOver treats as a new day.
        /// </summary>
        public static int Today => (int)(DateTime.Now.Date - new DateTime(1970, 1, 1)).TotalDays;
        public static TimeSpan UntilRenew => DateTime.Now.Date.AddDays(1) - DateTime.Now;

        /// <summary>
        /// Capped at ActivityCapacity even if more points were stored. With a capacity of 100 and
        /// 120 stored, this returns 100.
        /// </summary>
        public static int Points { get { Load(); return Math.Min(ProgressConfig.ActivityCapacity, _points); } }
        public static float ChestFraction => Mathf.Clamp01(Points / (float)ProgressConfig.ActivityCapacity);
        public static bool MarkReached(int mark) => Points >= mark;

        // 退出登录复位内存态；prefs 保留，下次加载时预热。
        internal static void Reset()
        {
            // Only the loaded flag and the server map are dropped. The next Load rereads the
            // persisted day, baseline, points and claims from prefs.
            _loaded = false;
            _remote = null;
            Changed?.Invoke();
        }

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            Claimed.Clear();
            var o = ProgressCounterStore.Parse(PlayerPrefs.GetString(PrefsKey, null));
            var baseObj = JsonRead.Obj(o, "base");
            // With no saved state or no baseline, today starts fresh with the current counters as
            // its baseline, so offline progress begins at zero.
            if (o == null || baseObj == null) { Fresh(Today); return; }
            _day = JsonRead.Int(o, "day");
            _baseline = ProgressCounters.FromJson(baseObj);
            _points = JsonRead.Int(o, "points");
            _chests = JsonRead.Int(o, "chests");
            var cl = JsonRead.List(o, "claimed");
            if (cl != null) foreach (var c in cl) if (c is string s) Claimed.Add(s);
            // Saved state from an earlier day is replaced here, before any caller reads it.
            RollOver();
        }

        private static void Fresh(int day)
        {
            _day = day;
            _baseline = ProgressCounterStore.Current.Copy();
            Claimed.Clear();
            _points = 0;
            _remote = null;
        }

        private static bool RollOver()
        {
            var day = Today;
            if (day == _day) return false;
            var chests = _chests;
            // Clears points, claims and server data and rebaselines the counters. Chests carry
            // across days, which is why they are saved and restored around Fresh.
            Fresh(day);
            _chests = chests;
            Save();
            return true;
        }

        // ── 进度 ──

        public static int ProgressOf(TaskDef t)
        {
            Load();
            // A server entry for the task always wins over the local counter difference.
            if (_remote != null && _remote.TryGetValue(t.Id, out var r))
                return Math.Min(t.Target, r.Progress);
            var v = ProgressCounterStore.Current.ValueOf(t.Metric) - _baseline.ValueOf(t.Metric);
            // Clamped to 0..Target. With a current count of 7, a baseline of 4 and a target of 5,
            // this gives 3. A current count of 10 gives 5, and a counter below the baseline gives
            // 0.
            return Math.Min(t.Target, Math.Max(0, v));
        }

        public static bool IsDone(TaskDef t) => ProgressOf(t) >= t.Target;
        public static bool IsClaimed(TaskDef t)
        {
            Load();
            return Claimed.Contains(t.Id) || (_remote != null && _remote.TryGetValue(t.Id, out var r) && r.Claimed);
        }
        public static bool CanClaim(TaskDef t) => IsDone(t) && !IsClaimed(t);

        // ── 服务端同步 ──

        /// <summary>进任务页 / 开页签 / 计数变化后调。服务端无数据时走离线。</summary>
        public static async Awaitable Refresh()
        {
            Load();
            // Listeners hear about the day change before the network call, so a rollover shows
            // even if Sync gets no answer.
            if (RollOver()) Changed?.Invoke();
            await Sync();
        }

        private static async Awaitable Sync()
        {
            var server = await ProgressApi.Tasks();
            // A null response leaves the previous state untouched, so offline progress keeps using
            // the counter difference.
            if (server == null) return;
            Load();
            ProgressConfig.Absorb(server);
            _remote = new Dictionary<string, ServerTask>();
            // The server's claimed set replaces the local one rather than merging with it. Chests
            // are not taken from the response and keep their local count.
            Claimed.Clear();
            foreach (var t in server.Tasks)
            {
                _remote[t.Key] = t;
                if (t.Claimed) Claimed.Add(t.Key);
            }
            _points = Math.Min(ProgressConfig.ActivityCapacity, server.ActivityPoints);
            Save();
            Changed?.Invoke();
        }

        // ── 领取 ──

        public static bool Claim(TaskDef t)
        {
            Load();
            RollOver();
            // This check mirrors the local view only. The signed-in branch below still needs the
            // server's own Claimable flag.
            if (!CanClaim(t)) return false;
            if (Session.SignedInRemote)
            {
                if (_remote == null || !_remote.TryGetValue(t.Id, out var r) || !r.Claimable)
                {
                    // 本地条件镜像没通过 ≠ 不可领（上次不同步 / 别设备已推进）。重拉再判。
                    _ = Sync();
                    return false;
                }
                // The snapshot must be taken before AfterClaim so a rollback can restore the exact
                // prior claims, points and chests.
                var before = Snapshot();
                AfterClaim(t);   // 乐观更新
                // Not awaited. Claim returns true while the request is still in flight.
                ClaimRemote(r.Id, before);
                return true;
            }
            // Offline rewards go straight to the wallet. RewardKind.Coins credits Amount as the
            // first argument and Gems as the second. A Chest reward credits nothing here and only
            // raises the chest count in AfterClaim.
            if (t.Reward == RewardKind.Coins) WalletStore.CreditOffline(t.Amount, 0);
            else if (t.Reward == RewardKind.Gems) WalletStore.CreditOffline(0, t.Amount);
            AfterClaim(t);
            return true;
        }

        private static void AfterClaim(TaskDef t)
        {
            Claimed.Add(t.Id);
            _points = Math.Min(ProgressConfig.ActivityCapacity, _points + t.Points);
            if (t.Reward == RewardKind.Chest) _chests++;
            Save();
            Changed?.Invoke();
        }

        private static (HashSet<string> claimed, int points, int chests) Snapshot()
            => (new HashSet<string>(Claimed), _points, _chests);

        private static async void ClaimRemote(string id, (HashSet<string> claimed, int points, int chests) before)
        {
            try
            {
                var r = await ProgressApi.ClaimTask(id);
                // An already-claimed answer counts as success, so the optimistic state stays.
                if (!r.Ok && r.Key != "PROGRESS_TASK_ALREADY_CLAIMED")
                {
                    Debug.LogWarning($"[Tasks] claim → {r.Status} {r.Key}");
                    // 回滚：吞掉失败会让按钮以为已领实际没领
                    Claimed.Clear(); foreach (var c in before.claimed) Claimed.Add(c);
                    _points = before.points; _chests = before.chests;
                    Save();
                    Changed?.Invoke();
                }
                // Runs after success or rollback alike, so the wallet and task state end up
                // matching the server.
                await WalletStore.Refresh();
                await Sync();
            }
            catch (Exception e) { Debug.LogWarning($"[Tasks] claim failed: {e.Message}"); }
        }

        private static void Save()
        {
            var cl = new List<object>();
            foreach (var c in Claimed) cl.Add(c);
            // Server task data is not stored here and exists only in memory until the next Sync.
            PlayerPrefs.SetString(PrefsKey, Fenverel.Core.Json.Json.Write(new Dictionary<string, object>
            {
                { "day", _day }, { "base", _baseline.ToJson() },
                { "claimed", cl }, { "points", _points }, { "chests", _chests },
            }));
            PlayerPrefs.Save();
        }

        // ── dev 假数据（完成 1 已领）──

        internal static void DevFixture()
        {
            // Marks the store as loaded so Load will not overwrite the fixture with prefs. Nothing
            // is saved.
            _loaded = true;
            _day = Today;
            _baseline = ProgressCounterStore.Current.Copy();
            _baseline.RoundsPlayed -= 3; _baseline.Descents -= 1;  // 让 2/3 有进度
            Claimed.Clear();
            _points = 20;
            // These server entries drive ProgressOf for their keys. Any other task falls back to
            // the lowered baseline.
            _remote = new Dictionary<string, ServerTask>
            {
                { "play_rounds", new ServerTask { Key = "play_rounds", Progress = 3, Claimed = true } },
                { "descend", new ServerTask { Key = "descend", Progress = 3, Claimable = true } },
                { "gift", new ServerTask { Key = "gift", Progress = 0 } },
            };
            Claimed.Add("play_rounds");
        }
    }
}
