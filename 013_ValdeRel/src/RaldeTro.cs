/*
 * A mutable account record shared through BrivaLia.DravaVel. Token, UserID, DeviceID and AppID
 * start as empty strings, while the other text properties start as null, so callers test them with
 * string.IsNullOrEmpty. The UserID setter returns early when given the value it already holds.
 */
namespace ValdeRel
{
    public class RaldeTro
    {
        public string Token { get; set; } = string.Empty;
        public string HeadImageUrl { get; set; }

        public string UserID
        {
            get => _userID;
            set
            {
                if (value == _userID)
                {
                    return;
                }

                _userID = value;
            }
        }

        public string NickName { get; set; }
        public string UserName { get; set; }
        public string UserGuid { get; set; }
        public string DeviceID
        {
            get => _deviceID;
            set => _deviceID = value;
        }

        public string AppID { get; set; } = "";

        private string _deviceID = "";  
        private string _userID = string.Empty;
    }
}
