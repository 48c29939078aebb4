/*
 * The handle BintSocialHook gives the Bint lobby; its one member releases the social surface.
 */
namespace Fenverel.Bint
{
    /// <summary>
    /// How the Bint lobby reaches the presence-and-voice surface implemented elsewhere,
    /// without depending on that code.
    /// </summary>
    public interface IBintSocial
    {
        void Dispose();
    }
}
