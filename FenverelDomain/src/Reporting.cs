/*
 * Declares the ending kinds used in reports and the kinds of voice line.
 */
namespace Fenverel.Domain;

public enum ReportedEnding { Normal, Hand, HandLon, HandZat, Shofoh, ShofohLon, ShofohZat, Abandoned }

public enum VoiceLineKind { Descent, Kan, Hand, HandColor, HandSuit, Shofoh, ShofohColor, ShofohSuit, TwoLeft, OneLeft }
