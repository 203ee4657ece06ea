/*
 * Turns a user update from the shell into a login or logout on the BaiyingLoginManager singleton.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Config;

namespace GarneVel.Services
{
    public class LoginOrOutService : IUserService
    {
        public void SetBaiyingLoginData(string username, string id, string userloginInfoStr = "")
        {
            var loginManager = BaiyingLoginManager.GetInstance();
            // Logout happens only when both values are null or empty. If just one is present,
            // Login still runs with the other one empty.
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(id))
            {
                loginManager.Logout();
                return;
            }
            loginManager.Login(username, id);
        }
    }
}
