/*
 * Resolves a DLL name to a path beside the running assembly and checks that file's signature trust
 * through FileValidator, logging the outcome; the super-resolution agent runs both steps on its
 * native plugin before initializing it.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using System.IO;
using System.Reflection;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers.AddinMgr
{
    class AddinCVMgr
    {
        public static AddinCVMgr _instance = null;
        static readonly object _lock = new object();

        /// <summary>
        /// Returns the shared instance, creating it when _instance is still null; the class holds
        /// no instance state, so every instance behaves the same.
        /// </summary>
        public static AddinCVMgr Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance = new AddinCVMgr();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Appends a backslash and the name to the executing assembly's directory, so
        /// x64\SESuperResolutionPlugin64.dll becomes &lt;assembly
        /// dir&gt;\x64\SESuperResolutionPlugin64.dll; the name itself is not checked or normalized.
        /// </summary>
        public string getFullPath(string dllname)
        {

            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string ddlFullPath = assemblyPath;
            ddlFullPath += "\\";
            ddlFullPath += dllname;
            return ddlFullPath;
        }

        /// <summary>
        /// True only when FileValidator.GetTrustStatus returns TrustStatus.success; every other
        /// status is logged as an error and gives false.
        /// </summary>
        public bool IfSignedwithEvritraCertificateValidation(string dllPath)
        {
            TrustStatus trustStatus = FileValidator.GetTrustStatus(dllPath);
            LogUtil.Logger.Info("After call FileValidator.GetTrustStatus(" + dllPath + "),res is:" + trustStatus.ToString());
            if (TrustStatus.success != trustStatus)
            {
                LogUtil.Logger.Error(dllPath + " not signed! Return: " + trustStatus.ToString());
                return false;
            }
            else
            {
                LogUtil.Logger.Info(dllPath + "signed success!");
                return true;
            }
        }
    }
}
