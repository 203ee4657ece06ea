/*
 * Gives script callers file access through methods that each start a thread-pool task, return at
 * once and deliver results or error messages through callback objects via
 * COMHelper.InvokeJsCallBack. Writing is gated: WriteTextAsync accepts a path only if it resolves
 * under the per-user local application data folder, or if the user chose it in the save dialog
 * opened by ShowPickSaveFileAsync, which records it in WritableFileList. That set is the shared
 * state here and is locked at both places in this class that use it. The other methods read text,
 * look up or create files in the app's local storage folder, resolve folder paths and test whether
 * a path exists.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Windows.Storage;
using Windows.Storage.Search;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Utilities.COM;
using System.IO;
using Evritra.VantageService.Utilities;
using GarneVel.Dependency;
using Windows.Storage.AccessCache;
using GarneVel.InjectionObject;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>
    /// Every public method except IsPathExist returns void immediately and reports back later
    /// through the callback objects passed in.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class FileIO
    {
        /// <summary>
        /// Per-user local application data root, read again on each access; both ReadTextAsync's
        /// read location and AllowWritingFile's free-write zone derive from it.
        /// </summary>
        public string LocalPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public void ShowPickSaveFileAsync(string title, string fileName,string filter,object callback)
        {
            _ = Task.Run(async () =>
            {
                // The dialog is shown inside this action, which runs through VantageUiDispatcher
                // rather than directly on the thread-pool task.
                UiDispatcherAction _action = () =>
                {
                    string fn=ShowSaveFileDialog(title, fileName, filter);

                    if(fn != null)
                    {
                        // The chosen path is recorded before the callback fires, so a
                        // WriteTextAsync started from that callback already passes
                        // AllowWritingFile.
                        lock(WritableFileList)
                        {
                            WritableFileList.Add(fn);
                        }
                    }

                    COMHelper.InvokeJsCallBack(callback, fn);
                };

                try
                {
                    await VantageUiDispatcher.RunAsync(_action, DispatcherPriority.Normal);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::ShowPickSaveFileAsync({fileName}) exception: {ex.Message}");
                    // A dispatcher failure also yields null, so callers see the same value as for
                    // a cancelled dialog.
                    COMHelper.InvokeJsCallBack(callback, (object)null);
                }
            });
        }

        public void ReadTextAsync(string filePath, object callback, object exceptionCallback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if(string.IsNullOrEmpty(filePath))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "empty file path is not allowed");
                        return;
                    }

                    // Only the file name is kept: the directory part is dropped and the file is
                    // read from LocalPath, so C:\temp\notes.txt reads LocalPath\notes.txt.
                    FileInfo fi = new FileInfo(filePath);
                    var content = await File.ReadAllTextAsync(Path.Combine(LocalPath, fi.Name));

                    COMHelper.InvokeJsCallBack(callback, content);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::ReadTextAsync({filePath}) exception: {ex.Message}");
                    COMHelper.InvokeJsCallBack(exceptionCallback, ex.Message);
                }
            });
        }

        public void WriteTextAsync(string filePath, string content, object callback, object exceptionCallback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if(string.IsNullOrEmpty(filePath))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "empty file path is not allowed");
                        return;
                    }

                    // The emptiness check must come first, because AllowWritingFile passes the
                    // path to Path.GetFullPath, which throws on an empty string.
                    if(!AllowWritingFile(filePath))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "not allow writing to "+filePath);
                        return;
                    }

                    // Writes to the path as given, creating the file or replacing its content;
                    // success is reported as true.
                    await File.WriteAllTextAsync(filePath, content);

                    COMHelper.InvokeJsCallBack(callback, true);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::WriteTextAsync({filePath}) exception: {ex.Message}");
                    COMHelper.InvokeJsCallBack(exceptionCallback, ex.Message);
                }
            });
        }

        public void TryGetItemAsync(string name, object callback)
        {
            _ = Task.Run(async () =>
            {
                // A missing item resolves to null, which reaches the callback as null instead of a
                // wrapper.
                IStorageItem item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(name);
                COMHelper.InvokeJsCallBack(callback, item == null ? null : new StorageItemWrapper(item));
            });
        }

        public void GetLocalFolderFileAsync(string fileName, object callback, object exceptionCallback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(fileName))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "empty file name is not allowed");
                        return;
                    }

                    // Unlike TryGetItemAsync, GetFileAsync throws when the file does not exist, so
                    // a missing file goes to exceptionCallback.
                    StorageFile file = await ApplicationData.Current.LocalFolder.GetFileAsync(fileName);

                    COMHelper.InvokeJsCallBack(callback, file == null ? null : new StorageItemWrapper(file));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::GetLocalFolderFileAsync({fileName}) exception: \n {ex.Message}");
                    COMHelper.InvokeJsCallBack(exceptionCallback, ex.Message);
                }
            });
        }

        public void CreateLocalFolderFileAsync(string fileName, int createOption, object callback, object exceptionCallback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(fileName))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "empty file name is not allowed");
                        return;
                    }

                    // createOption is cast straight to CreationCollisionOption, so the caller must
                    // pass the numeric value of one of that enum's members.
                    StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName, (CreationCollisionOption)createOption);

                    COMHelper.InvokeJsCallBack(callback, file == null ? null : new StorageItemWrapper(file));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::CreateLocalFolderFileAsync({fileName}) exception: {ex.Message}");
                    COMHelper.InvokeJsCallBack(exceptionCallback, ex.Message);
                }
            });
        }

        public void GetFolderFromPathAsync(string path, object callback, object exceptionCallback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        COMHelper.InvokeJsCallBack(exceptionCallback, "path is null or empty");
                        return;
                    }

                    StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(path);

                    // Only the folder's path goes back, serialized as a JSON object with a single
                    // path property, not a storage wrapper.
                    COMHelper.InvokeJsCallBack(callback, new { path = folder.Path}.ToJson());
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"VantageAPI::GetFolderFromPathAsync({path}) exception: {ex.Message}");
                    COMHelper.InvokeJsCallBack(exceptionCallback, ex.Message);
                }
            }); 
        }

        /// <summary>
        /// 显示保存文件对话框
        /// </summary>
        /// <param name="title">窗口标题</param>
        /// <param name="fileName">文件名</param>
        /// <param name="filter">
        /// See Remarks
        /// </param>
        /// <remarks>
        /// 《参数 filter 的一般说明》
        /// 过滤器的指定格式：
        /// 名字1|筛选器1|名字2|筛选器2
        ///
        /// 示例，文件名列表：“WindowsFiles|*.bmp;*.jpg;*.gif;*.tiff;*.png”
        /// 示例，名字及扩展名：“Image Files (*.BMP;*.JPG;*.GIF)|*.BMP;*.JPG;*.GIF;*.tiff;*.png”
        /// 多个示例，名字及筛选扩展名：“JPEG Files (*.jpeg)|*.jpg|PNG Files (*.png)|*.png|All Files (*.*)|*.*”
        /// </remarks>
        private string ShowSaveFileDialog(string title, string fileName,string filter)
        {
            // Odd entries of the name|pattern list are patterns; each pattern gets a leading
            // asterisk if it lacks one, so "Images|.jpg; *.png" becomes "Images|*.jpg;*.png".
            string[] strs = filter.Split('|', StringSplitOptions.TrimEntries);
            for (int i = 0; i < strs.Length; i++)
            {
                if (i % 2 != 0)
                {
                    string[] extensions = strs[i].Split(';',StringSplitOptions.TrimEntries);
                    strs[i]=string.Join(';',extensions.Select((it) =>
                    {
                        return it.StartsWith('*')?it:("*"+it);
                    }));
                }
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Title = title,
                Filter = string.Join('|', strs),
                FileName = fileName
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation;
            // FileName then holds the full chosen path.
            return saveFileDialog.ShowDialog() == true
                ? saveFileDialog.FileName
                : null;
        }

        private bool AllowWritingFile(string filePath)
        {
            string finalPath = Path.GetFullPath(filePath);
            // Resolving to a full path first judges relative or dot-segment paths by where they
            // land, and the forced trailing separator keeps a sibling such as ...\LocalX\f.txt
            // from counting as inside ...\Local.
            string localRoot = Path.TrimEndingDirectorySeparator(LocalPath) + Path.DirectorySeparatorChar;

            if (finalPath.StartsWith(localRoot, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // Outside that root the path must equal a dialog-chosen entry; the set's default
            // comparer is case-sensitive, so a case-insensitive scan over a snapshot is used
            // instead.
            lock(WritableFileList)
            {
                return WritableFileList.ToList().Any((item) =>
                {
                    return string.Equals(item, finalPath, StringComparison.InvariantCultureIgnoreCase);
                });
            }
        }

        /// <summary>
        /// Synchronous check that is true when the path names an existing file or directory; no
        /// folder restriction applies here.
        /// </summary>
        public bool IsPathExist(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Paths the user picked in the save dialog, kept for this object's lifetime; duplicates
        /// collapse into one entry.
        /// </summary>
        public HashSet<string> WritableFileList = new HashSet<string>();
    }
}
