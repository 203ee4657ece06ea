using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// Finds the widget's web UI packages ("wui-&lt;entry&gt;.zip"): in the latest folder the service's web-UI update
    /// gives, else in the "UI" folder beside the widget host.
    /// </summary>
    public class WidgetHostUiHelper
    {
        private static readonly Lazy<WidgetHostUiHelper> Instance = new Lazy<WidgetHostUiHelper>(() => new WidgetHostUiHelper());

        private readonly Lazy<string> _latestFolder = new Lazy<string>(() => WebUIUpdateHelper.GetInstance().GetLatestFolder());

        public static WidgetHostUiHelper GetInstance()
        {
            return Instance.Value;
        }

        public List<string> ListUiFilelocationPath
        {
            get
            {
                var folder = _latestFolder.Value;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder) || !Directory.GetFiles(folder, "wui-*.zip").Any())
                {
                    folder = Path.Combine(PathUtil.GetWidgetHostDir() ?? string.Empty, "UI");
                }

                return Directory.Exists(folder) ? Directory.GetFiles(folder, "wui-*.zip").ToList() : new List<string>();
            }
        }

        public bool IsUiResourceOk(string entry)
        {
            return !string.IsNullOrEmpty(entry)
                && ListUiFilelocationPath.Any(path => string.Equals(Path.GetFileName(path), "wui-" + entry + ".zip", StringComparison.OrdinalIgnoreCase));
        }
    }
}
