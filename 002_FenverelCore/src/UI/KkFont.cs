/*
 * Lists font roles, from body weights through title and number weights; Body is zero, so it is the
 * default.
 */
namespace Fenverel.Core.UI
{
    public enum KkFont
    {
        Body = 0,
        BodyMedium,
        BodyBold,
        BodyHeavy,
        Title,
        TitleHeavy,
        TitleBlack,
        Number,
        NumberBold,
        NumberHeavy,
        Cairo,
        CairoBold,
    }
}
