/*
 * Downloads one app package and its XML manifest for a client, exposes them through symbolic links
 * in the client's apps folder, and then checks the result. DownloadApp composes the target version
 * and fills a sibling "_temp" folder. It moves that folder to Packages\<name>\<version>, links
 * each file, and validates. Validation deletes the folder on failure, so whether the folder still
 * exists decides the return value. The server is the client's fetch server from the cloud
 * settings, or the secondary server when the app asks for it; it is kept in a static base URL that
 * persists across calls.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Linq;
using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
  public static class AppDownloader
  {
    /// <summary>
    /// Shared by every call and replaced whenever a server is found, so a call that finds no server
    /// uses whatever an earlier call set.
    /// </summary>
    private static string _packageBaseUrl = "https://filedownload.example/enm/vantage30/packages/apps/";

    public static bool DownloadApp(string clientId, AppComponent app)
    {
      try
      {
        Version targetVersion = UpdateManager.ComposeTargetVersion(app);
        string targetFolder = string.Format("{0}\\{1}\\Packages\\{2}\\{3}\\", UpdateManager.AppsLocation, clientId, app.Name, targetVersion);
        string tempFolder = targetFolder.TrimEnd("\\/".ToCharArray()) + "_temp";
        if (!FileSystemUtil.SystemSecureFolder.CreateFolder(tempFolder))
        {
          LogUtil.Logger.Error("Failed to create " + app.Name + " Folder: " + tempFolder);
          return false;
        }
        string fetchServer = AppDownloader.GetFetchServer(clientId);
        if (app.FromSecondaryServer)
          fetchServer = AppDownloader.GetSecondaryServerUrl();
        if (fetchServer != null)
          AppDownloader._packageBaseUrl = fetchServer + "/enm/vantage30/packages/apps/";
        string appFileName = Path.Combine(tempFolder, app.FileName);
        // Built from app.Version, not the composed target version, e.g. base + "c1/" +
        // "Name-app-2.0.zip"; the manifest URL and path below swap ".zip" for ".xml".
        string appUrl = AppDownloader._packageBaseUrl + clientId + "/" + app.Name + "-app-" + app.Version + ".zip";
        if (!HttpHelper.Download(appUrl, appFileName, app.Hash))
        {
          LogUtil.Logger.Error("WebAppsUpdate: Failed to Download " + appUrl);
          return false;
        }
        string appManifestFilename = appFileName.Replace(".zip", ".xml");
        string appManifestUrl = appUrl.Replace(".zip", ".xml");
        if (!HttpHelper.Download(appManifestUrl, appManifestFilename, app.ManifestHash))
        {
          LogUtil.Logger.Error("WebAppsUpdate: Failed to Download " + appManifestUrl);
          return false;
        }
        // Move throws if the target folder already exists, and the catch below turns that into
        // false.
        Directory.Move(tempFolder, targetFolder);
        AppDownloader.CreateLink(clientId, targetFolder);
        // On failure the validator removes the links and the whole folder, which the existence
        // check below then reports as false.
        AppDownloader.ValidateApp(clientId, app.FileName, targetFolder);
        if (!Directory.Exists(targetFolder))
          return false;
        LogUtil.Logger.Info("WebAppsUpdate: Download apps: " + app.FileName);
        return true;
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Error(string.Format("Failed download app :{0}, error:{1}", app, ex.Message));
        return false;
      }
    }

    public static string GetFetchServer(string clientId)
    {
      // Keys are lower-cased ids, and duplicate ids make ToDictionary throw; inside DownloadApp
      // that exception fails the download.
      System.Collections.Generic.Dictionary<string, ClientInfo> clients = UpdateScheduler.GetClientsCloudSettings().ToDictionary(it => it.Id.ToLowerInvariant());
      return clients?.ContainsKey(clientId) != true ? null : clients[clientId].FetchServer;
    }

    public static string GetSecondaryServerUrl()
    {
      try
      {
        string secondaryServerSettings;
        // Returns null when the key is absent or reading the settings throws, so the caller keeps
        // the fetch server it already had.
        if (AddinEnvironment.CloudSettings.TryGetValue("SecondaryServerUrl", out secondaryServerSettings))
          return secondaryServerSettings;
      }
      catch (Exception ex)
      {
        LogUtil.Logger.Warn(ex.Message);
      }
      return null;
    }

    private static void ValidateApp(string clientId, string appName, string targetFolder)
    {
      string finalLocation = Path.Combine(UpdateManager.AppsLocation, clientId, appName);
      string configAppLocation = finalLocation.Replace(".zip", ".xml");
      if (!WebAppValidator.ValidateWebApp(finalLocation))
      {
        LinkFileHelper.RemoveSymbolicLink(finalLocation);
        LinkFileHelper.RemoveSymbolicLink(configAppLocation);
        Directory.Delete(targetFolder, true);
        LogUtil.Logger.Error("WebAppsUpdate: File:" + finalLocation + " is invalidated.");
      }
    }

    private static void CreateLink(string clientId, string targetFolder)
    {
      // Each file in the version folder gets a same-named link in AppsLocation\<client> that
      // points back at it.
      foreach (FileSystemInfo file in new DirectoryInfo(targetFolder).GetFiles())
        LinkFileHelper.CreateSymbolicLink(Path.Combine(UpdateManager.AppsLocation, clientId, file.Name), file.FullName);
    }
  }
}
