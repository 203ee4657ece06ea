using System;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Versions of installed store apps by package family name (Name_PublisherId): the highest version among the
    /// packages the system's app repository registers (Name_Version_Arch_Resource_PublisherId); null when none is.
    /// Names compare as the registry compares them: without case.
    /// </summary>
    public class UapAppModel
    {
        private const string RepositoryKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        public string GetAppxVersion(string packageFamilyName)
        {
            var separator = packageFamilyName.LastIndexOf('_');
            if (separator < 0)
            {
                return null;
            }

            var name = packageFamilyName.Substring(0, separator);
            var publisherId = packageFamilyName.Substring(separator + 1);
            try
            {
                using (var packages = Registry.LocalMachine.OpenSubKey(RepositoryKey))
                {
                    return packages?.GetSubKeyNames()
                        .Select(full => full.Split('_'))
                        .Where(parts => parts.Length == 5 && string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(parts[4], publisherId, StringComparison.OrdinalIgnoreCase) && Version.TryParse(parts[1], out _))
                        .Select(parts => Version.Parse(parts[1]))
                        .OrderByDescending(v => v)
                        .FirstOrDefault()?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
