/*
 * Runs offline web-app updates per client and reports which app versions are installed.
 * PerformWebAppUpdate first checks the registry switch and takes a per-client AutoResetEvent as a
 * non-blocking lock. It then reads the subscription's components and downloads each one whose
 * target version is newer than what is installed, pruning the other version folders. After the
 * loop it rewrites ui-Versions.json. When anything was downloaded, it also records the time, sets
 * the client's AnyUpdate flag and raises WebAppUpdateCompleted. Installed versions come from two
 * places: the offline package's ui-Versions.json, and the client folder, where a manifest link's
 * target folder names the version or a legacy zip's hash maps to one.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using StringUtil = Evritra.VantageService.Utilities.StringUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
  public static class UpdateManager
  {
    /// <summary>
    /// One event per client id, created signalled; WaitOne(0) takes it and the DisposeAction in
    /// PerformWebAppUpdate sets it back.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AutoResetEvent> EventDict = new ConcurrentDictionary<string, AutoResetEvent>();
    private const string VantageCoreAddinSettings = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\VantageService\\AddinData\\VantageCoreAddin";
    public static readonly string AppsLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage\\WebApps\\";

    /// <summary>
    /// Set to true for a client after a run that downloaded something; nothing in this class clears
    /// it.
    /// </summary>
    public static ConcurrentDictionary<string, bool> AnyUpdate { get; set; } = new ConcurrentDictionary<string, bool>();

    public static event Action WebAppUpdateCompleted;

    public static void PerformWebAppUpdate(string clientId, Func<AppGroup, bool> groupFilter = null)
    {
      // ShouldUpdate is false only on an internal host whose registry switch is "false".
      if (!ShouldUpdate())
        throw new Exception("Offline Update switch is set to false, no updates will be performed.");
      AutoResetEvent autoResetEvent = GetAutoResetEvent(clientId);
      // WaitOne(0) does not block, so a second concurrent run for the same client throws at once
      // instead of waiting.
      if (!autoResetEvent.WaitOne(0))
        throw new Exception(clientId + " already updating...");
      // Setting the event on dispose releases the client even when a download throws, so a failed
      // run cannot leave the client locked.
      using (new DisposeAction(() => autoResetEvent.Set()))
      {
        LogUtil.Logger.Info("client:" + clientId + " start to download config for Updating offline resource.");
        List<AppComponent> appComponents = GetAppComponents(clientId, groupFilter);
        bool anyDownloaded = false;
        foreach (AppComponent app in appComponents)
        {
          if (!NeedDownload(clientId, app))
          {
            LogUtil.Logger.Info("WebAppsUpdate: No need update " + app.FileName);
          }
          else
          {
            // The first failed download throws, so the remaining apps are skipped and the version
            // file, time and event are not updated; apps already downloaded stay in place.
            if (!AppDownloader.DownloadApp(clientId, app))
              throw new Exception("WebAppsUpdate: Download apps: " + app.FileName + " failed.");
            RemoveOldBundle(clientId, app);
            anyDownloaded = true;
          }
        }
        // Runs even when nothing was downloaded, keeping ui-Versions.json in step with the links
        // in the client folder.
        UpdateVersionFile(clientId);
        if (!anyDownloaded)
          return;
        TimeSettings.UpdateLastUpdateTime(clientId, DateTime.Now);
        AnyUpdate[clientId] = true;
        // Copying the delegate to a local before the null check keeps an unsubscribe between the
        // check and the call from causing a null call.
        Action updateCompleted = WebAppUpdateCompleted;
        if (updateCompleted != null)
          updateCompleted();
        LogUtil.Logger.Info("client:" + clientId + " finished download!");
      }
    }

    public static List<AppComponent> GetAppComponents(string clientId, Func<AppGroup, bool> groupFilter = null)
    {
      WebAppConfigFetcher webAppConfigFetcher = new WebAppConfigFetcher(clientId);
      string subscription = webAppConfigFetcher.LatestSubscription;
      if (string.IsNullOrEmpty(subscription))
        throw new Exception("Can not get the WebApp's latest subscription.");
      return WebAppConfigExtensions.GetValidSubscription(WebAppConfig.FromXml(subscription), clientId, groupFilter);
    }

    public static Dictionary<string, string> GetEffectiveWebAppVersions(string clientId)
    {
      // Packaged versions form the base, and newer local versions then replace them.
      Dictionary<string, Version> versions = GetPackagedWebAppVersions(clientId);
      ApplyLocalOtaVersionOverrides(clientId, versions);
      return versions.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
    }

    /// <summary>
    /// Returns an empty dictionary when there is no offline folder or version file, or when reading
    /// fails (the failure is logged).
    /// </summary>
    private static Dictionary<string, Version> GetPackagedWebAppVersions(string clientId)
    {
      Dictionary<string, Version> packagedVersions = new Dictionary<string, Version>();
      try
      {
        string offlineFolder = OfflineFolderHelper.GetForClient(clientId);
        if (offlineFolder != null)
        {
          string packagedVersionFile = Path.Combine(offlineFolder, "ui-Versions.json");
          if (File.Exists(packagedVersionFile))
          {
            Dictionary<string, string> dictionary = Evritra.VantageService.Utilities.SerializeUtil.Serialization<Dictionary<string, string>>.FromJson(File.ReadAllText(packagedVersionFile).Trim());
            foreach (KeyValuePair<string, string> keyValuePair in dictionary)
              packagedVersions[keyValuePair.Key] = AppComponent.ExtractVersionFromString(keyValuePair.Value);
          }
        }
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn("Exception when reading package versions for client " + clientId + ": " + ex.Message);
      }
      return packagedVersions;
    }

    private static void ApplyLocalOtaVersionOverrides(string clientId, Dictionary<string, Version> versions)
    {
      try
      {
        // Local versions come from link targets or legacy hashes; with none, the packaged versions
        // are left unchanged.
        Dictionary<string, Version> local = ExtractAppVersion(clientId)?.ToDictionary(kv => kv.Key, kv => AppComponent.ExtractVersionFromString(kv.Value)) ?? new Dictionary<string, Version>();
        if (local.Count == 0)
          return;
        // Versions written in the trusted manifest XML files of the client folder, keyed by app
        // name.
        Dictionary<string, Version> ota = GetAppVersionsFromDir(Path.Combine(AppsLocation, clientId)).ToDictionary(kv => kv.Key, kv => AppComponent.ExtractVersionFromString(kv.Value));
        foreach (KeyValuePair<string, Version> keyValuePair in local)
        {
          try
          {
            string appName = keyValuePair.Key;
            Version folderVersion = keyValuePair.Value;
            // A missing packaged entry counts as 0.0.0, so any parsed local version replaces it.
            Version effectiveVersion = versions.TryGetValue(appName, out Version existing) ? existing : new Version("0.0.0");
            // Example: packaged 1.2.0 and folder 1.3.0 give 1.3.0, unless a manifest says
            // otherwise. A manifest value of 1.1.0 wins over the folder name and, being below
            // 1.2.0, is also logged as a suspected rollback.
            if (folderVersion > effectiveVersion)
            {
              bool hasXmlVersion = ota.TryGetValue(appName, out Version xmlVersion);
              if (hasXmlVersion && xmlVersion < effectiveVersion)
                LogUtil.Logger.Trace(string.Format("WebAppVersionTag: suspected rollback for client:{0}, app:{1}, packageVersion:{2}, folderVersion:{3}, xmlVersion:{4}", clientId, appName, effectiveVersion, folderVersion, xmlVersion));
              versions[appName] = hasXmlVersion ? xmlVersion : folderVersion;
            }
          }
          catch (Exception ex)
          {
            LogUtil.Logger.Warn("Exception when getting effective version for " + keyValuePair.Key + ": " + ex.Message);
          }
        }
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn("Exception when applying local OTA version overrides for client " + clientId + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Errors, including a missing client folder, are logged and not thrown, so PerformWebAppUpdate
    /// carries on to its completion steps.
    /// </summary>
    public static void UpdateVersionFile(string clientId)
    {
      try
      {
        Dictionary<string, string> appVersion = ExtractAppVersion(clientId);
        if (appVersion == null)
          return;
        string writeContent = appVersion.ToIntentedJson<Dictionary<string, string>>();
        string destFileName = Path.Combine(AppsLocation, clientId, "ui-Versions.json");
        // Skipping identical content avoids unlocking and relocking the file on every run.
        WriteIfChanged(writeContent, destFileName);
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn("Exception while update ui-Versions.json." + ex.Message);
      }
    }

    /// <summary>
    /// One entry per client subfolder of AppsLocation, mapping app name to manifest version; the
    /// result is empty if the folder is missing or listing fails.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> GetComponentsInfo()
    {
      Dictionary<string, Dictionary<string, string>> componentInfo = new Dictionary<string, Dictionary<string, string>>();
      try
      {
        if (Directory.Exists(AppsLocation))
          componentInfo = new DirectoryInfo(AppsLocation).GetDirectories().ToDictionary(it => it.Name, it => GetAppVersionsFromDir(it.FullName));
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn(ex.Message ?? "");
      }
      return componentInfo;
    }

    private static Dictionary<string, string> GetAppVersionsFromDir(string clientDir)
    {
      Dictionary<string, string> appVersions = new Dictionary<string, string>();
      // Only top-level XML files are read. Files failing the trust check or deserialization are
      // logged and skipped, and a later file with the same app name overwrites an earlier one.
      foreach (string manifestFile in Directory.GetFiles(clientDir, "*.xml", SearchOption.TopDirectoryOnly))
      {
        try
        {
          string error;
          if (!CvHelper.IsXmlStringTrusted(manifestFile, out error))
          {
            LogUtil.Logger.Debug(error);
          }
          else
          {
            AppComponent appComponent = Evritra.VantageService.Utilities.SerializeUtil.Serialization<AppComponent>.FromXml(File.ReadAllText(manifestFile));
            appVersions[appComponent.Name] = AppComponent.ExtractVersionFromString(appComponent.Version).ToString();
          }
        }
        catch (Exception ex)
        {
          LogUtil.Logger.Warn(ex.Message ?? "");
        }
      }
      return appVersions;
    }

    private static void WriteIfChanged(string configContent, string filePath)
    {
      string directoryName = Path.GetDirectoryName(filePath);
      // Returns without writing if the folder cannot be created.
      if (directoryName == null || !FileSystemUtil.SystemSecureFolder.CreateFolder(directoryName))
        return;
      // A missing or unreadable file counts as empty content, so new content is then always
      // written.
      string empty = string.Empty;
      try
      {
        empty = File.ReadAllText(filePath);
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn(ex.Message);
      }
      if (empty.Equals(configContent))
        return;
      // The file is kept locked between runs, so it must be unlocked before writing and locked
      // again afterwards.
      if (File.Exists(filePath))
        LinkFileHelper.UnLockFile(filePath);
      File.WriteAllText(filePath, configContent);
      LinkFileHelper.LockFile(filePath);
    }

    /// <summary>
    /// Example: target 2.1.0, offline 2.0.0 and local 2.1.0 give installed 2.1.0, so there is no
    /// download; only a target strictly greater than both triggers one.
    /// </summary>
    private static bool NeedDownload(string clientId, AppComponent app)
    {
      Version version = ComposeTargetVersion(app);
      Version offlinePackageVersion = GetOfflinePackageVersion(clientId, app.Name);
      Version localAppVersion = GetLocalAppVersion(clientId, app.FileName);
      Version installedVersion = offlinePackageVersion >= localAppVersion ? offlinePackageVersion : localAppVersion;
      return version > installedVersion;
    }

    /// <summary>
    /// For a link like ...\Packages\App\2.1.0\App.xml the folder name 2.1.0 is the version.
    /// Otherwise the legacy table is checked by file name plus hash, and any failure yields 0.0.0.
    /// </summary>
    private static Version GetLocalAppVersion(string clientId, string appName)
    {
      try
      {
        string path = Path.ChangeExtension(Path.Combine(AppsLocation, clientId, appName), ".xml");
        if (File.Exists(path))
        {
          string directoryName = Path.GetDirectoryName(LinkFileHelper.GetSourceFile(path));
          if (directoryName != null)
            return new Version(Path.GetFileName(directoryName));
        }
        string fileHash = CvHelper.GetFileHash(Path.Combine(AppsLocation, clientId, appName));
        Version version;
        if (WebAppValidator.LegacyFilesConfig.TryGetValue(appName + "_" + fileHash, out version))
          return version;
      }
      catch
      {
      }
      return new Version("0.0.0");
    }

    /// <summary>
    /// Unlike GetPackagedWebAppVersions this has no catch, so malformed JSON or version text throws
    /// up through NeedDownload to PerformWebAppUpdate.
    /// </summary>
    private static Version GetOfflinePackageVersion(string clientId, string appName)
    {
      Version offlineVersion = new Version("0.0.0");
      string offlineFolder = OfflineFolderHelper.GetForClient(clientId);
      if (offlineFolder == null)
        return offlineVersion;
      string packagedVersionFile = Path.Combine(offlineFolder, "ui-Versions.json");
      if (!File.Exists(packagedVersionFile))
        return offlineVersion;
      string appVersion;
      if (Evritra.VantageService.Utilities.SerializeUtil.Serialization<Dictionary<string, string>>.FromJson(File.ReadAllText(packagedVersionFile).Trim()).TryGetValue(appName, out appVersion))
        offlineVersion = new Version(appVersion);
      return offlineVersion;
    }

    public static Version ComposeTargetVersion(AppComponent app)
    {
      try
      {
        if (app.RollbackFrom != null)
        {
          Version version = AppComponent.ExtractVersionFromString(app.RollbackFrom);
          int revision = version.Revision + 1;
          return new Version(version.Major, version.Minor, version.Build, revision);
        }
        return AppComponent.ExtractVersionFromString(app.Version);
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn("Exception when get " + app.Name + " version info." + ex.Message);
      }
      // A parse failure gives 0.0.0, which is not greater than the 0.0.0 defaults in NeedDownload,
      // so that app is not downloaded.
      return new Version("0.0.0");
    }

    private static bool ShouldUpdate()
    {
      if (CvHelper.IsInternalHost() && IsUpdateDisabled())
      {
        LogUtil.Logger.Info("UpdateDisabled or InternalHost, Should not update!");
        return false;
      }
      return true;
    }

    private static bool IsUpdateDisabled()
    {
      try
      {
        // A missing or non-string value leaves updates enabled, "false" disables them, and text
        // that bool.Parse rejects falls to the catch, which also leaves them enabled.
        if (!(Registry.GetValue(VantageCoreAddinSettings, "WebAppOfflineUpdate", null) is string setting))
          return false;
        return !bool.Parse(setting);
      }
      catch
      {
        return false;
      }
    }

    private static AutoResetEvent GetAutoResetEvent(string clientName)
    {
      // The per-name lock makes the lookup and add atomic, so concurrent callers for one client
      // receive the same event.
      lock (StringUtil.StringLocker.GetLockObject(clientName))
      {
        AutoResetEvent eventForClient;
        if (EventDict.TryGetValue(clientName, out eventForClient))
          return eventForClient;
        AutoResetEvent autoResetEvent = new AutoResetEvent(true);
        EventDict.TryAdd(clientName, autoResetEvent);
        return EventDict[clientName];
      }
    }

    private static void RemoveOldBundle(string clientId, AppComponent app)
    {
      // Only the folder named exactly like the composed target version is kept; every other
      // version folder is deleted, with each failure logged separately.
      string path = AppsLocation + "/" + clientId + "/Packages/" + app.Name + "/";
      if (!Directory.Exists(path))
        return;
      foreach (DirectoryInfo directory in new DirectoryInfo(path).GetDirectories())
      {
        try
        {
          Version version = ComposeTargetVersion(app);
          if (!directory.Name.Equals(version.ToString()))
          {
            Directory.Delete(directory.FullName, true);
            LogUtil.Logger.Info("delete unused folder: " + directory.FullName);
          }
        }
        catch (Exception ex)
        {
          LogUtil.Logger.Warn("Exception while remove unused app version, Exception message: " + ex.Message + ".");
        }
      }
    }

    /// <summary>
    /// Each top-level zip with a sibling manifest takes its version from the link target. A zip
    /// without one uses the legacy hash table, but only when subscription.xml exists. A missing
    /// client folder makes GetFiles throw.
    /// </summary>
    private static Dictionary<string, string> ExtractAppVersion(string clientId)
    {
      string path = Path.Combine(AppsLocation, clientId);
      FileInfo[] files = new DirectoryInfo(path).GetFiles("*.zip", SearchOption.TopDirectoryOnly);
      string subscriptionFile = Path.Combine(path, "subscription.xml");
      bool hasSubscription = File.Exists(subscriptionFile);
      bool appInLegacy = false;
      Dictionary<string, string> appVersions = new Dictionary<string, string>();
      foreach (FileInfo fileInfo in files)
      {
        try
        {
          string manifestFile = fileInfo.FullName.Replace(".zip", ".xml");
          if (File.Exists(manifestFile))
          {
            GetAppVersionFromSourceLocation(manifestFile, ref appVersions);
          }
          else
          {
            if (hasSubscription)
            {
              appInLegacy = true;
              GetAppVersionFromLegacy(fileInfo, ref appVersions);
            }
          }
        }
        catch (Exception ex)
        {
          LogUtil.Logger.Warn("Exception while extract app " + fileInfo.Name + " version. " + ex.Message);
        }
      }
      // Once no zip needed the legacy lookup, the legacy package folder and the subscription link
      // are removed.
      if (!appInLegacy)
        RemoveLegacyFiles(clientId, subscriptionFile);
      return appVersions;
    }

    private static void GetAppVersionFromLegacy(FileInfo zipFile, ref Dictionary<string, string> appVersions)
    {
      string fileHash = CvHelper.GetFileHash(zipFile.FullName);
      Version version;
      // The lookup key is the zip file name, an underscore and its hash; a zip not in the table is
      // skipped.
      if (!WebAppValidator.LegacyFilesConfig.TryGetValue(zipFile.Name + "_" + fileHash, out version))
        return;
      string appName = ExtractAppName(zipFile.Name);
      if (appName == null)
        return;
      appVersions[appName] = version.ToString();
    }

    private static void GetAppVersionFromSourceLocation(string appConfigPath, ref Dictionary<string, string> appVersions)
    {
      // E.g. a target ...\Packages\App\1.4.2\App.xml yields app "App" and version "1.4.2", taken
      // from folder names rather than the manifest's content.
      string sourceDirectory = Path.GetDirectoryName(LinkFileHelper.GetSourceFile(appConfigPath));
      if (sourceDirectory == null)
        return;
      DirectoryInfo dirInfo = new DirectoryInfo(sourceDirectory);
      string version = dirInfo.Name;
      if (dirInfo.Parent == null)
        return;
      string appName = dirInfo.Parent.Name;
      appVersions[appName] = version;
    }

    private static void RemoveLegacyFiles(string clientId, string legacyConfigFile)
    {
      try
      {
        string legacyFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage\\WebApps\\" + clientId + "\\Packages\\Legacy\\";
        if (!Directory.Exists(legacyFolder))
          return;
        // Locks are released before the recursive delete so it can remove the files.
        WebAppValidator.ReleaseLockedFolder(legacyFolder);
        Directory.Delete(legacyFolder, true);
        LinkFileHelper.RemoveSymbolicLink(legacyConfigFile);
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn("Exception while remove legacy files. " + ex.Message);
      }
    }

    private static string ExtractAppName(string fileName)
    {
      // Skips the first two dash-separated segments and captures the rest before ".zip":
      // "x-y-z.zip" gives "z", and a name with fewer dashes gives null.
      Match match = new Regex("[^-]+-[^-]+-(.*?)\\.zip").Match(fileName);
      return match.Success ? match.Groups[1].Value : null;
    }
  }
}
