/*
 * Carries a settings response as the payload of an eye-care update, using the shared Serialization
 * helpers.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    public class ECMUpdateEventArgs : Serialization<ECMUpdateEventArgs>
    {
        public CTempSettingsResponse updateData { get; set; }

    }
}
