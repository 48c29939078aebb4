/*
 * Lists feedback kinds by what they mean rather than by device pattern; None is zero, so a
 * default-initialized value is None.
 */
namespace Fenverel.Core.Audio
{
    // PARITY: Audio.Haptic (semantic feedback tokens)
    public enum Haptic
    {
        None = 0,
        Selection, // change of selection
        Light,     // small state change
        Medium,    // commit / send
        Heavy,     // significant / celebratory
        Success,   // completed an action
        Error,     // failed an action
    }
}
