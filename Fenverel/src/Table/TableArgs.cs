/*
 * Holds the settings a table starts with as mutable fields with defaults, and derives the game
 * rules from them. Config builds a new configuration on every read, so edits to Level, Rounds,
 * Seats, Mode, TurnSeconds or ServerRules take effect the next time it is read.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.LiveContent;
using Fenverel.Tournaments;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // The settings a table is started with.
    public sealed class TableArgs
    {
        public int Seats = 4;
        public BotLevel Level = BotLevel.Normal;
        public int Rounds = 5;
        public bool DealerPick = true;
        public bool AnimateDeal = true;
        public bool TurnClock = true;
        // Timed steps run against the table once it is up.
        public readonly List<(float at, Action<TableController, TableBoard> run)> Steps =
            new List<(float at, Action<TableController, TableBoard> run)>();
        public bool Record = true;
        public bool ServerRules = true;
        public Action<FenverelState> MatchOver;
        // The match's rewards for a finished game, and the chip naming the
        // match; null/empty for every other table.
        public Func<FenverelState, MatchRewards> Rewards;
        public string MatchChip;
        public Fenverel.Domain.Pairs.TableMode Mode;
        public bool ReplayCall;
        public int? Seed;
        public string PlayerName;
        public string Avatar;
        public FenverelState Initial;
        public bool HoldResult;
        public bool AutoPlayMe;
        public bool OpenMenu;
        public bool OpenLedger;
        public bool OpenFloor;
        public int? Style;
        public Action<TableController, TableBoard> Script;
        public bool PerfLog;
        public IOnlineTable Online;
        public bool Spectator;
        public string RoomId;
        public string RoomName;
        public int TurnSeconds;
        public bool PlayAids;
        public Func<TableController, ITableOverlay> Overlay;
        public string SocialDev;
        public string MatchChipLabel;
        public CompetitionTableInfo Competition;

        // The game's rules: the chosen turn length when it is a valid one,
        // otherwise the live default, passed through the offline content
        // rules unless ServerRules is off.
        public FenverelConfig Config
        {
            get
            {
                int turnSeconds = FenverelConfig.IsTurnSeconds(TurnSeconds) ? TurnSeconds : TurnLength.Seconds;
                FenverelConfig config = new GameSetup(Level, Rounds, Seats, null, null, 0, turnSeconds,
                    Mode == Fenverel.Domain.Pairs.TableMode.Pairs, true).Config;
                if (!ServerRules) return config;
                return ContentRules.ForOfflineTable(config);
            }
        }
    }

}
