/*
 * Declares whether a table is played solo or in pairs.
 */
namespace Fenverel.Domain.Pairs;

public enum TableMode { Solo, Pairs }
