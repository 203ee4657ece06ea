using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Windows.Foundation.Collections;

namespace SUMessageBox
{
    public sealed class SUMessageBoxRequest : Serialization<SUMessageBoxRequest>
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("hint")]
        public string Hint { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("warning")]
        public string Warning { get; set; }

        [JsonProperty("primaryButton")]
        public string PrimaryButton { get; set; }

        [JsonProperty("secondaryButton")]
        public string SecondaryButton { get; set; }

        [JsonProperty("thirdButton")]
        public string ThirdButton { get; set; }

        [JsonProperty("isCloseBtnVisible")]
        public bool IsCloseBtnVisible { get; set; }

        // Setting this for dialogs that are shown on top of parent devise menu items for rtl languages, If parent device menu is not shown, this flag wont have any impact.
        [JsonProperty("rightToLeft")]
        public bool RightToLeft { get; set; }

        //specific company name if the option is "custom"
        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        //specific company logo name if the option is "custom"
        [JsonProperty("companyLogoName")]
        public string CompanyLogoName { get; set; }

        //string for A11y close button
        [JsonProperty("accCloseName")]
        public string AccCloseName { get; set; }

        //string for A11y company name
        [JsonProperty("accCompanyLogoName")]
        public string AccCompanyLogoName { get; set; }

        //flag for whether cancel the show if in DND mode
        [JsonProperty("cancelInDND")]
        public bool CancelInDND { get; set; }

        //flag for whether support auto close
        [JsonProperty("autoClose")]
        public bool AutoClose { get; set; }

        //real communication with add-in to get response for buttons
        [JsonProperty("appServiceRequest")]
        public  ValueSet AppServiceRequest { get; set; }

        //restart timer base reference for countdown
        [JsonProperty("restartTimerStartTime")]
        public string RestartTimerStartTime { get; set; }
        //to set the displaying text, this CountDownText will be directly replaced to string
        [JsonProperty("countDownText")]
        public string CountDownText { get; set; }

        //for delay after auto close to avoid flash
        [JsonProperty("rebootDeleyTime")]
        public uint RebootDeleyTime { get; set; }

        /// <summary>
        /// Defaults give a dialog with the close button shown and auto close on; CompanyName and
        /// CompanyLogoName stay null rather than empty, so "not set" can be told apart from an
        /// empty custom name.
        /// </summary>
        public SUMessageBoxRequest()
        {
            Title = string.Empty;
            Message = string.Empty;
            PrimaryButton = string.Empty;
            SecondaryButton = string.Empty;
            ThirdButton = string.Empty;
            IsCloseBtnVisible = true;
            RightToLeft = false;
            Warning = string.Empty;
            CompanyName = null;
            CompanyLogoName = null;
            AccCloseName = string.Empty;
            AccCompanyLogoName = string.Empty;
            CancelInDND = false;
            AutoClose = true;
            // Starts empty instead of null so the add-in can add entries without a null check.
            AppServiceRequest = new ValueSet();
            RestartTimerStartTime = string.Empty;
            CountDownText = string.Empty;
            // Matches the delay used after an auto close, in the unit the consumer reads it in; 5
            // is the default when the sender gives none.
            RebootDeleyTime = 5;
        }
    }
}
