using Evritra.VantageService.Utilities;
using System.Reflection;

namespace WidgetShared.Utilities
{
	/// <summary>
	/// Works out the host folder from where this assembly sits, so the same code works from inside
	/// or beside the host folder.
	/// </summary>
	public class PathUtil
	{
		private static readonly string HostName = "ObnoRo";
		private static readonly string HostExeName = HostName + ".exe";

		public static string GetWidgetHostDir()
		{
			var strExePath = Assembly.GetExecutingAssembly()?.Location;
			if (strExePath == null)
			{
				return null;
			}
			// Throws if the location has no backslash, because LastIndexOf then returns -1.
			string strDirectoryPath = strExePath.Substring(0, strExePath.LastIndexOf('\\'));

			if (!strDirectoryPath.Contains("\\ObnoRo") && !strDirectoryPath.Contains("\\ObnoRo"))
			{
				// The folder returned here ends with a backslash, while the folder in
				// GetWidgetHostExePath does not.
				strDirectoryPath = strDirectoryPath + "\\" + HostName + "\\";
			}
			
			LogUtil.Logger.Info("Widget host folder: " + strDirectoryPath);
			return strDirectoryPath;
		}

		public static string GetWidgetHostExePath()
		{
			var strExePath = Assembly.GetExecutingAssembly()?.Location;
			if (strExePath == null)
			{
				return null;
			}

			string strDirectoryPath = strExePath.Substring(0, strExePath.LastIndexOf('\\'));
	
			if (!strDirectoryPath.Contains("\\ObnoRo") && !strDirectoryPath.Contains("\\ObnoRo"))
			{
				strDirectoryPath = strDirectoryPath + "\\" + HostName;
			}
			
			string retPath = strDirectoryPath + "\\" + HostExeName;
			LogUtil.Logger.Info("Widget host path: " + retPath);
			return retPath;
		}

		public static string GetHostName()
        {
			return HostName;
        }

		public static string GetHostExeName()
        {
			return HostExeName;
		}
	}
}
