/*
 * Lists the visual styles a button can take; Primary is first, so it is the default.
 */
namespace Fenverel.Core.UI
{
    // PARITY: KkButtonStyle
    public enum ButtonStyle
    {
        Primary,
        Secondary,
        Ghost,
        White,
        Danger,
        DangerOutline,
        Gold,
        Success
    }
}
