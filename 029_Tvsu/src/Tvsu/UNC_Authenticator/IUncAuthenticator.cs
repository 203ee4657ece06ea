namespace Tvsu.UNC_Authenticator
{
    public interface IUncAuthenticator
    {
        bool Connect(string path);
    }
}
