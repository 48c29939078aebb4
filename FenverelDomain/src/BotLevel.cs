/*
 * Declares the difficulty levels a bot player can be given.
 */
namespace Fenverel.Domain;

public enum BotLevel { Easy, Normal, Hard }
