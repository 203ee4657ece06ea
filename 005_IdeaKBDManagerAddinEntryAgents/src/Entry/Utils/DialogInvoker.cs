using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IdeaKBDManagerAddin.PayloadTypes.UserDefinedKey;
using Microsoft.Win32;

namespace IdeaKBDManagerAddin.Entry.Utils
{
    /// <summary>
    /// The pickers of a user-defined key's application: the file-open dialog, or a list of the installed applications
    /// (the App Paths entries of the machine and of the user).
    /// </summary>
    class DialogInvoker
    {
        public const string AppSelectorTitle = "Select an application";
        private const string AppPathsNode = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

        private SelectFileInfo _selected = new SelectFileInfo();

        public DialogResult InvokeFileOpenDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "Programs (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*" })
            {
                var result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    _selected = new SelectFileInfo
                    {
                        DisplayName = Path.GetFileNameWithoutExtension(dialog.FileName),
                        FilePath = dialog.FileName,
                        FullName = dialog.FileName,
                        VerificationType = SecurtityType.UserConsent.ToString(),
                        SelectApplicationMethod = SelectApplicationMethod.Files,
                    };
                }
                return result;
            }
        }

        public DialogResult InvokeAppSelectorDialog()
        {
            var apps = InstalledApps();
            using (var form = new Form { Text = AppSelectorTitle, Width = 400, Height = 400, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(apps.Select(a => (object)a.Key).ToArray());
                list.SelectedIndex = apps.Count > 0 ? 0 : -1;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Controls.AddRange(new Control[] { list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                var result = form.ShowDialog();
                if (result != DialogResult.OK || list.SelectedIndex < 0)
                    return DialogResult.Cancel;

                var app = apps[list.SelectedIndex];
                _selected = new SelectFileInfo
                {
                    DisplayName = app.Key,
                    FilePath = app.Value,
                    FullName = app.Value,
                    IsApplication = true,
                    VerificationType = SecurtityType.DigitalSignature.ToString(),
                    SelectApplicationMethod = SelectApplicationMethod.Applications,
                };
                return result;
            }
        }

        public SelectFileInfo GetSelectedFileInfo()
        {
            return _selected;
        }

        private static List<KeyValuePair<string, string>> InstalledApps()
        {
            var apps = new Dictionary<string, string>();
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var node = hive.OpenSubKey(AppPathsNode))
                {
                    foreach (var exe in node?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var app = node.OpenSubKey(exe))
                        {
                            if (app?.GetValue(null) is string path && path.Length > 0)
                                apps[Path.GetFileNameWithoutExtension(exe)] = path.Trim('"');
                        }
                    }
                }
            }
            return apps.OrderBy(a => a.Key).ToList();
        }
    }
}
