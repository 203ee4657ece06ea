using System.Linq;
using Tvsu.Beans;
using Tvt.DataTypes;

namespace Tvsu.Gur
{
    /// <summary>Decides whether an update's package is installed on this machine: its descriptor's detect-install rules hold.</summary>
    public class GUR2
    {
        private Update _update;

        /// <summary>Set when detecting right after the package's installer ran.</summary>
        public bool IsAfterInstall { get; set; }

        public static GUR2 CreateGur(Update update) => new GUR2 { _update = update };

        public static GUR2 CreateGurAfterInstall(Update update) => new GUR2 { _update = update, IsAfterInstall = true };

        public void SetXmlDescriptor(Update update)
        {
            _update = update;
        }

        /// <summary>Whether the rules hold; hardwareId gets the device the package is for (its first PnP id).</summary>
        public bool EvaluateDetectInstall(ref string hardwareId, bool logResult, bool checkRules)
        {
            var rules = _update?.Package?.DetectInstall?.Item as IValidationMethod;
            bool installed = rules != null && rules.Validate();
            if (installed)
            {
                hardwareId = _update.PnpIds?.FirstOrDefault() ?? hardwareId;
            }
            return installed;
        }

        /// <summary>Whether the update is for this machine: its dependency rules hold (none: it is).</summary>
        public bool EvaluateDependencies()
        {
            var rules = _update?.Package?.Dependencies?.Item as IValidationMethod;
            return rules == null || rules.Validate();
        }

        /// <summary>After an install: the rules decide when the package has them, otherwise the installer's own result.</summary>
        public bool DetectInstall(ref string hardwareId, bool installResult)
        {
            if (_update?.Package?.DetectInstall?.Item is IValidationMethod)
            {
                return EvaluateDetectInstall(ref hardwareId, true, true);
            }
            return installResult;
        }
    }
}
