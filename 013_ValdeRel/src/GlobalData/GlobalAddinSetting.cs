/*
 * Loads add-in settings from a GlobalAddinSetting.json file in the assembly directory on first
 * read and caches them in a static field. If the file is missing or its JSON fails to parse, the
 * getter returns null and logs the parse error. Only a non-null result is cached, so each later
 * read tries the file again.
 */
using ValdeRel.Utils;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System;
using System.IO;

namespace ValdeRel.GlobalData
{
    public class GlobalAddinSetting
    {
        private static  GlobalAddinSetting _GlobalSetting = null;

        public bool ShowAllLog { get; set; }

        public string LoalAppMd5 { get; set; }

        public static GlobalAddinSetting GlobalSetting
        {
            get
            {
                if (_GlobalSetting == null)
                {
                    string path = PathHelper.AssemblyPath + "\\GlobalAddinSetting.json";
                    if (File.Exists(path))
                    {
                        try
                        {
                            _GlobalSetting = JsonConvert.DeserializeObject<GlobalAddinSetting>(File.ReadAllText(path));
                        }
                        catch (Exception ex) { Logger.Error("read GlobalAddinSetting.json error,file path is " + path + "," + ex.Message); }
                    }
                }
                return _GlobalSetting;
            }
        }

    }
}
