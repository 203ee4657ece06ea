/*
 * Installs and removes Windows catalog files for add-ins through CatalogFileUtil, and installs a
 * .cat file only when CvHelper.IsAssemblyTrusted accepts it. Both install paths build the store
 * name from the catalog's file name and its parent folder. A catalog at root\Name\Version\Name.cat
 * is therefore stored as Name_Version.cat, which is the Name_*.cat pattern RemoveAddinCatalogs
 * later matches. Each public method wraps its body in a try block that logs any exception.
 */
using System;
using System.IO;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.Utilities.CVHelper.Catalog
{
    using Evritra.VantageService.Utilities.Addin;
    public class AddinCatalogHelper
    {
        /// <summary>
        /// Returns quietly when the add-in has no catalog at the expected path. Unlike
        /// InstallAddinCatalog, it skips AddCatalog when a file with the derived store name is
        /// already in the catalog root.
        /// </summary>
        public static void EnsureAddinCatalogInstalled(AddinManifest addin)
        {
            try
            {
                var addinPath = VantageConfigUtil.AddinRootFolder + "\\" + addin.Name + "\\" + addin.Version + "\\" +
                                addin.Name + ".cat";
                var fileInfo = new FileInfo(addinPath);
                if (!fileInfo.Exists)
                {
                    return;
                }

                // The trust check runs before the installed check, so an untrusted file is logged
                // and never reaches the store, even when a catalog with the same name is already
                // present.
                if (!CvHelper.IsAssemblyTrusted(fileInfo.FullName, out var debugInfo))
                {
                    Logger.Warn(debugInfo);
                    return;
                }

                var catStoreName = CreateAddinCatStoreName(fileInfo);
                if (!CatalogFileUtil.IsCatalogInstalled(catStoreName))
                {
                    Logger.Trace(CatalogFileUtil.AddCatalog(fileInfo.FullName, catStoreName)
                        ? $"Add {catStoreName} catalog file success!"
                        : $"Add {catStoreName} catalog file failed!");
                }
            }
            catch(Exception e)
            {
                Logger.Error("First install " + addin.Name + $" cat file error{e.Message}");
            }
        }

        /// <summary>
        /// Unlike EnsureAddinCatalogInstalled, it does not check whether the file exists or whether
        /// the store name is already installed before calling AddCatalog.
        /// </summary>
        public static void InstallAddinCatalog(FileInfo fileInfo)
        {
            try
            {
                if (!CvHelper.IsAssemblyTrusted(fileInfo.FullName, out var debugInfo))
                {
                    Logger.Warn(debugInfo);
                    return;
                }

                var catStoreName = CreateAddinCatStoreName(fileInfo);
                Logger.Trace(CatalogFileUtil.AddCatalog(fileInfo.FullName, catStoreName)
                    ? $"Add {catStoreName} catalog file success!"
                    : $"Add {catStoreName} catalog file failed!");
            }
            catch (Exception e)
            {
                Logger.Error($"First install {fileInfo.Name} cat file error{e.Message}");
            }
        }

        /// <summary>
        /// The search pattern matches catalogs starting with addinName followed by an underscore.
        /// With no exceptVersion, "Name_.cat" is the only name kept.
        /// </summary>
        public static void RemoveAddinCatalogs(string addinName, string exceptVersion = null)
        {
            try
            {
                Logger.Trace($"Remove {addinName} catalogs except {exceptVersion}");
                // The search runs in the catalog root. Each match's bare file name is passed to
                // RemoveCatalog as the store name, which lines up because installs store files
                // under that name.
                var files = Directory.GetFiles($@"{CatalogFileUtil.RootDir}", addinName + "_*.cat");
                foreach (var file in files)
                {
                    var catFileName = Path.GetFileName(file);
                    // Example: with addinName Foo and exceptVersion 2.0, Foo_1.0.cat is removed
                    // and Foo_2.0.CAT is kept, because the comparison ignores case.
                    if (!catFileName.Equals($"{addinName}_{exceptVersion}.cat", StringComparison.CurrentCultureIgnoreCase))
                    {
                        CatalogFileUtil.RemoveCatalog(catFileName);
                        Logger.Trace($"Remove {addinName} catalog: {catFileName}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message ?? "");
            }
        }

        /// <summary>
        /// Example: C:\Addins\Foo\1.2.0\Foo.cat gives Foo_1.2.0.cat; if Directory is null, the
        /// interpolation yields Foo_.cat.
        /// </summary>
        private static string CreateAddinCatStoreName(FileInfo fileInfo)
        {
            var dirName = fileInfo.Directory?.Name;
            return fileInfo.Name.Replace(".cat", $"_{dirName}.cat");
        }
    }
}
