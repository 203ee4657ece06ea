/*
 * Declares login and logout callback signatures and a three-state login status.
 */
using Evritra.VantageService.Utilities;

namespace ValdeRel
{
    public delegate void LOGIN_CALLBACK(string st, int errorCode);
    public delegate void LOGOUT_CALLBACK(int errorCode);
    public enum DravaVelLoginStatus { UnKnow, OFFLINE, ONLINE }
}
