namespace Tvsu.UNC_Authenticator
{
    /// <summary>The engine's share connector.</summary>
    public class TvsuUNCAuthenticator : Tvt.UNC_Authenticator.UNCAuthenticator, IUncAuthenticator
    {
    }
}
