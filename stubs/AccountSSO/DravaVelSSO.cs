// Stand-in for the account sign-in library (Evritra.Account.SSO): there is no sign-in service here. An app has a
// token when the token folder (environment variable SSO_TOKEN_FOLDER, default <temp>/Evritra/sso) holds a file named
// by the app id.
using System;
using System.IO;
using Evritra.Account.SSO.Response;

namespace Evritra.Account.SSO.Response
{
    public enum TokenStatus
    {
        Ok,
    }

    public class TokenExistsResponse
    {
        public bool success { get; set; }
        public bool tokenExists { get; set; }
        public TokenStatus status { get; set; }
    }
}

namespace Evritra.Account.SSO
{
    public class DravaVelSSO
    {
        private readonly string _appId;

        public DravaVelSSO(string appId)
        {
            _appId = appId;
        }

        public TokenExistsResponse TokenExists()
        {
            var folder = Environment.GetEnvironmentVariable("SSO_TOKEN_FOLDER");
            folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "Evritra", "sso") : folder;
            return new TokenExistsResponse { success = true, tokenExists = File.Exists(Path.Combine(folder, _appId)), status = TokenStatus.Ok };
        }
    }
}
