/*
 * Stores key/value settings for each container as one JSON file under the shell root folder.
 * SettingsAgent is a static front end that opens a new SettingsContainer on every call. On
 * construction, a SettingsContainer creates its folder and empty file and loads the file into a
 * dictionary. Writes reload the file, change the dictionary and save the whole file under a static
 * lock. GetValue, SetValue and DeleteKey catch exceptions, so callers never see IO or parse errors
 * from them. ContainsKey does not catch, so its exceptions reach the caller.
 */
using GarneVel.InjectionObject;
using Evritra.VantageService.Utilities;

namespace GarneVel.Features.Storage
{
    public sealed class SettingsAgent
    {
        /// <summary>
        /// Compares keys case-insensitively, while GetData uses a case-sensitive dictionary lookup.
        /// So ContainsKey can return true for a key, for example "Theme" stored as "theme", for
        /// which GetValue returns null.
        /// </summary>
        public static bool ContainsKey(string container, string key)
        {
            var settingsContainer = new SettingsContainer(container);
            // A newly created file is empty, and empty text deserializes to null. Values is
            // therefore null until the first save, and the loop is skipped.
            var values = settingsContainer.Values;
            if (values != null)
            {
                foreach (var item in values)
                {
                    if (item.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static object GetValue(string container, string key)
        {
            object value = null;
            try
            {
                var settingsContainer = new SettingsContainer(container);
                // Null comes back both for a missing key and for any failure. Values read back
                // have passed through JSON, so an int that was written returns as a long, and
                // nested objects return as JObject.
                value = settingsContainer.GetData(key);
            }
            catch (Exception)
            {
                // do not throw exception 
            }

            return value;
        }

        public static void SetValue(string container, string key, object value)
        {
            try
            {
                var settingsContainer = new SettingsContainer(container);
                settingsContainer.AddData(key, value);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while ContainsKey: container: {container}, key: {key}, value: {value}, ErrMsg: {ex.Message}");
            }
        }

        public static void DeleteKey(string container, string key)
        {
            try
            {
                var settingsContainer = new SettingsContainer(container);
                settingsContainer.RemoveData(key);
            }
            catch (Exception ex)
            {                
                LogUtil.Logger.Info($"Exception while DeleteKey. container: {container}, key: {key}, ErrMsg: {ex.Message}");
            }
        }
    }

    internal sealed class SettingsContainer
    {
        /// <summary>
        /// The locks are static, so all containers are serialized together. Each instance still
        /// holds its own copy loaded at construction; AddData and RemoveData load the file again
        /// before saving, so they keep changes written by another instance.
        /// </summary>
        private static readonly object LockObj = new object();
        /// <summary>
        /// Held around every file read and write. This includes the load done in a constructor,
        /// which does not take LockObj, so a constructor's read never overlaps another instance's
        /// save.
        /// </summary>
        private static readonly object FileLockObj = new object();

        private readonly string _dataFilePath;

        private Dictionary<string, object> _defaultDictionary;

        public SettingsContainer(string containerName)
        {
            // containerName is used as both the folder name and the file name, so container Foo is
            // stored at RootFolder/AppSettings/Foo/Foo.
            var appSettingsPath = Path.Combine(VantageAPI.Instance.Shell.RootFolder, "AppSettings", containerName);
            if (!Directory.Exists(appSettingsPath))
            {
                Directory.CreateDirectory(appSettingsPath);
            }

            var dataFilePath = Path.Combine(appSettingsPath, containerName);
            _dataFilePath = dataFilePath;

            if (!File.Exists(_dataFilePath))
            {
                // Close releases the handle that File.Create opens, so the reads and writes below
                // can open the file.
                File.Create(_dataFilePath).Close();
            }

            _defaultDictionary = LoadAllData();
        }

        public IDictionary<string, object> Values => _defaultDictionary;

        public bool AddData(string key, object value)
        {
            lock (LockObj)
            {
                // Reloading first keeps entries that other instances saved after this one was
                // built. Saving the copy from construction would replace the file with only the
                // keys this instance knew.
                _defaultDictionary = LoadAllData();
                if (_defaultDictionary == null)
                {
                    // The dictionary is null only when the file was empty, so the new dictionary
                    // holds just this key.
                    _defaultDictionary = new Dictionary<string, object> { { key, value } };
                }
                else
                {
                    if (_defaultDictionary.ContainsKey(key))
                    {
                        _defaultDictionary[key] = value;
                        SaveAllData(_defaultDictionary);
                        return true;
                    }

                    _defaultDictionary.Add(key, value);
                }

                SaveAllData(_defaultDictionary);
                return true;
            }
        }

        /// <summary>
        /// Unlike AddData, this does not reload the file. It changes only keys present in this
        /// instance's copy, and it saves that whole copy.
        /// </summary>
        public bool UpdateData(string key, string value)
        {
            lock (LockObj)
            {
                if (_defaultDictionary != null && _defaultDictionary.ContainsKey(key))
                {
                    _defaultDictionary[key] = value;
                    SaveAllData(_defaultDictionary);

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool RemoveData(string key)
        {
            lock (LockObj)
            {
                _defaultDictionary = LoadAllData();
                if (_defaultDictionary != null && _defaultDictionary.ContainsKey(key))
                {
                    _defaultDictionary.Remove(key);
                    SaveAllData(_defaultDictionary);

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads from the copy loaded at construction or at the last write. Because SettingsAgent
        /// builds a new container for each call, that copy is current at call time.
        /// </summary>
        public object GetData(string key)
        {
            lock (LockObj)
            {
                if (_defaultDictionary != null && _defaultDictionary.ContainsKey(key))
                {
                    return _defaultDictionary[key];
                }
                else
                {
                    return null;
                }
            }
        }

        private void SaveAllData(Dictionary<string, object> keyValuePairs)
        {
            // If the file has been deleted since construction, nothing is written and the change
            // exists only in memory.
            if (File.Exists(_dataFilePath))
            {
                lock (FileLockObj)
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(keyValuePairs);
                    File.WriteAllText(_dataFilePath, json);
                }
            }
        }

        private Dictionary<string, object> LoadAllData()
        {
            Dictionary<string, object> data;
            if (File.Exists(_dataFilePath))
            {
                lock (FileLockObj)
                {
                    // Text that is not a JSON object throws here. Callers reached through
                    // SettingsAgent catch it, except the constructor path used by ContainsKey.
                    data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(_dataFilePath));
                }
            }
            else
            {
                return new Dictionary<string, object>();
            }

            return data;
        }

        private void DeleteAllData()
        {
            if (File.Exists(_dataFilePath))
            {
                File.Delete(_dataFilePath);
            }
        }
    }
}
