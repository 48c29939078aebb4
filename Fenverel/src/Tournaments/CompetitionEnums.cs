/*
 * The competition enums. Wire, LeagueWire and CompWire map them to and from their wire strings; the
 * first member of each is the value those readers fall back to.
 */
namespace Fenverel.Tournaments
{
    public enum TournamentFormat { Knockout, League }                       // knockout / league
    public enum TournamentStatus { Open, Running, Finished, Cancelled }     // open / running / finished / cancelled
    public enum TournamentScope { Open, Joined, Mine }                      // open / joined / mine
    public enum LeagueScope { Public, Private, Official }                   // public / private / official
    public enum LeaguePhase { Available, Scheduled, Running, Finished, Cancelled }
    public enum LeagueVisibility { Public, Private }                         // public / private
    public enum LeagueIneligibility { None, Title, Level, Subscription, WeeklyLimit } // title / level / subscription / weeklyLimit
    public enum PrizeSource { Host, Fees, Both }                            // host / fees / both
    public enum TeamMode { Solo, Pairs }                                    // solo / pairs
    public enum SeasonState { Active, Upcoming, Ended }                     // active / upcoming / ended
    public enum ScheduleMode { Now, Scheduled }                             // now / scheduled
    public enum StartMode { Manual, Auto }                                  // manual / auto
    public enum StartBlocker { None, Players, NotYet, Auto }                // players / notYet / auto
    public enum TableStatus { Pending, Waiting, Playing, Done, Cancelled }  // pending / waiting / playing / done / cancelled
    public enum TableKind { Match, Tiebreak }                               // match / tiebreak
    public enum SeatMode { Random, Choice, Assigned }                       // random / choice / assigned
    public enum PartnerMode { Draw, Choice, Organiser }                     // draw / choice / organiser
}
