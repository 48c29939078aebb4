/*
 * Declares the kinds of outcome a finished game can report.
 */
namespace Fenverel.Domain;

public enum GameOutcomeKind { Win, Decided, Drawn }
