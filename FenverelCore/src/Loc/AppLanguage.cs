/*
 * Lists the supported app languages; Arabic is zero, so it is the default value.
 */
namespace Fenverel.Core.Loc
{
    public enum AppLanguage
    {
        Arabic = 0,
        English      // LTR, passed through unchanged
    }
}
