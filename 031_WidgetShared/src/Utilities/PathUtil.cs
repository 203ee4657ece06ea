/*
 * Builds the widget host folder and executable paths from the location of the executing assembly.
 * If the assembly's folder path does not already contain a separator followed by the host name,
 * the host name is appended as a subfolder.
 */
using Evritra.VantageService.Utilities;
using System.IO;
using System.Reflection;

namespace WidgetShared.Utilities
{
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
			// Example: an assembly at C:\App\lib.dll gives C:\App, which becomes C:\App\ObnoRo\
			// with a trailing separator. If the assembly is already in C:\App\ObnoRo, the folder
			// stays C:\App\ObnoRo.
			string strDirectoryPath = strExePath.Substring(0, strExePath.LastIndexOf(Path.DirectorySeparatorChar));

			if (!strDirectoryPath.Contains(Path.DirectorySeparatorChar + HostName))
			{
				strDirectoryPath = strDirectoryPath + Path.DirectorySeparatorChar + HostName + Path.DirectorySeparatorChar;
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

			string strDirectoryPath = strExePath.Substring(0, strExePath.LastIndexOf(Path.DirectorySeparatorChar));
	
			if (!strDirectoryPath.Contains(Path.DirectorySeparatorChar + HostName))
			{
				strDirectoryPath = strDirectoryPath + Path.DirectorySeparatorChar + HostName;
			}
			
			// Uses the same folder rule but without the trailing separator, so C:\App\lib.dll
			// yields C:\App\ObnoRo\ObnoRo.exe.
			string retPath = strDirectoryPath + Path.DirectorySeparatorChar + HostExeName;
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
