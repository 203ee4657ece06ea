/*
 * Forwards SmartSense enable and mode changes to an IntelligentSensingPipe created for each call,
 * translating mode names into pipe calls and exceptions into negative error codes.
 */
namespace ThinkSmartSenseAddin
{
    public class SetSmartSenseSetting
    {
        public int SmartSenseEnableDisable(string szParameter)
        {
            try
            {
                IntelligentSensingPipe pipeTest = new IntelligentSensingPipe();
                // The pipe's own result is passed through unchanged; only an exception is turned
                // into -1.
                return pipeTest.ChangeSetting(pipeTest.EVRITRA_SETTING_ENABLE_SST, szParameter);
            }
	        catch(System.Exception)
            {
                //ok if ITSSVC is not available yet
                return -1;
	        }
        }

        public int SmartSenseModeSetting(string mode, string parameter)
        {
            int result;

            try
            {
                IntelligentSensingPipe pipeTest = new IntelligentSensingPipe();
                // Mode names are matched case-sensitively. Browsing, Facedown and Walking share
                // one command and differ only in the mode number 2, 3 or 5, while BrowsingTime and
                // HPD use their own commands.
                switch (mode)
                {
                    case "Browsing":
                        result = pipeTest.ChangeModeSetting(pipeTest.EVRITRA_SETTING_ENABLE_MODE, parameter, 2);
                        break;

                    case "BrowsingTime":
                        result = pipeTest.ChangeBrowsingTime(pipeTest.EVRITRA_SETTING_SET_BROWSING_TIME, parameter);
                        break;

                    case "Facedown":
                        result = pipeTest.ChangeModeSetting(pipeTest.EVRITRA_SETTING_ENABLE_MODE, parameter, 3);
                        break;

                    case "Walking":
                        result = pipeTest.ChangeModeSetting(pipeTest.EVRITRA_SETTING_ENABLE_MODE, parameter, 5);
                        break;

                    case "HPD":
                        result = pipeTest.ChangeSetting(pipeTest.EVRITRA_SETTING_ENABLE_SCREEN_LOCK, parameter);
                        break;
                    
                    default:
                        // Any other mode name returns -2 without any pipe call.
                        result = -2;
                        break;
                }
            }
	        catch(System.Exception)
	        {
                // An exception gives -1, which keeps it distinct from the -2 returned for an
                // unknown mode.
                result = -1;
	        }
            
            return result;
       }
    }
}
