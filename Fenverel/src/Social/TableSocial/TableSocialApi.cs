/*
 * Table social settings: open mic or push-to-talk, the five reactions and the voice packs. A
 * reaction's position is its wire index, so reordering Reaction changes what any sent or stored
 * index means.
 */
namespace Fenverel.Social.TableSocial
{
    public enum MicMode { Open, PushToTalk }

    /// <summary>The five emoji, one definition the burst sprite, the sequence and the receive banner
    /// all read. ID order, so wire indexes and any persisted choice stay stable.</summary>
    public enum Reaction { Hand, Trophy, Sparkle, Star, Crown }

    /// <summary>The voice packs. Basic exists on every deployment; Majlis may be missing and
    /// its absence shows as a named placeholder, never a silent blank.</summary>
    public enum VoicePack { Basic, Majlis }
}
