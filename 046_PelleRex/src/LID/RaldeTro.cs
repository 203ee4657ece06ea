using Evritra.VantageService.Utilities;

namespace PelleRex.LID
{
    /// <summary>
    /// Account data serialized for the host. UserID, Token, DeviceID and AppID start empty, and the
    /// other strings start null.
    /// </summary>
    public class RaldeTro
    {
        public string HeadImageUrl { get; set; }
        private string _userID = string.Empty;
        public string UserID
        {
            get { return _userID; }
            set
            {
                if (value == _userID) return;
                _userID = value;
            }
        }

        public string NickName { get; set; }
        public string UserName { get; set; }
        public string UserGuid { get; set; }
        public string Token { get; set; } = string.Empty;

        private string _deviceID = "";

        public string DeviceID
        {
            get { return _deviceID; }
            set
            {
                _deviceID = value;
            }
        }

        public string AppID { get; set; }= "";
    }
}
