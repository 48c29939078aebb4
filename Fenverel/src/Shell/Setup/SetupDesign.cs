namespace Fenverel.Shell.Setup
{
    /// <summary>
    /// The three card designs the rule explainer chooses between, as persisted on the profile
    /// and carried on the start-round and resume bodies. Numbering follows the bundle's own
    /// table ordering (classic 0, cards 1, felt 2), not the on-screen card order the setup
    /// sheet uses.
    /// </summary>
    public enum SetupDesign { Classic, Cards, Felt }
}
