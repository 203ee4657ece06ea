/*
 * Defines the XML model for an installable application and for the catalogs that list such
 * applications, plus the rules that decide whether an application is installed. A DetectInstall
 * element holds one rule. And, Or and Not nodes combine child rules through LogicType.Items, and
 * the leaf rules check a file path, a registry value or an installed app package. Validate is
 * called on the root rule and recurses through the tree. The registry and package leaves turn a
 * lookup exception into a logged false.
 */
using System.Xml.Serialization;
using Common.tvt_util;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Xml;

namespace Tvt.DataTypes
{
	/// <summary>
	/// Base class for the combining nodes; each concrete subclass decides how the results of its
	/// Items are joined.
	/// </summary>
	public abstract class LogicType : IValidationMethod
	{
		/// <summary>
		/// Each child element name picks the type to create, so Items can mix nested And, Or and
		/// Not nodes with file, registry and app-package checks, kept in document order;
		/// DetectInstallType.Item lacks the AppFamilyName choice, so that check can only appear
		/// nested inside a logic node.
		/// </summary>
		[XmlElement("And", typeof(AndType))]
		[XmlElement("FileExists", typeof(FileExistsValidation))]
		[XmlElement("Not", typeof(NotType))]
		[XmlElement("Or", typeof(OrType))]
		[XmlElement("Registry", typeof(RegistryValidation))]
		[XmlElement("AppFamilyName", typeof(AppFamilyNameValidation))]
		public object[] Items { get; set; }

        public abstract bool Validate();
	}


	/// <summary>
	/// Root of one application description, grouping its detection rule, download location, install
	/// command and launch settings.
	/// </summary>
	[Serializable]
	[XmlRootAttribute("AppInformation")]
	public class AppInformation
	{

		[XmlElement("AppID")]
		public string AppID { get; set; }


		/// <summary>
		///     获取或设置应用程序名称。
		/// </summary>
		[XmlElement("Name")]
		public string Name { get; set; }

		/// <summary>
		///     获取或设置应用程序版本。
		/// </summary>
		[XmlElement("Version")]
		public string Version { get; set; }

		/// <summary>
		///     获取或位置下载平台URL。
		/// </summary>
		[XmlElement("Location")]
		public LocationType Location { get; set; }

		[XmlElement("CheckSum")]
		public string CheckSum { get; set; }

		/// <summary>
		///     获取或设置应用程序提供商。
		/// </summary>
		[XmlElement("CompanyName")]
		public string CompanyName { get; set; }

		/// <summary>
		///     安装的类型。
		/// </summary>
		[XmlElement(IsNullable = false)]
		public InstallType Install { get; set; }

		/// <summary>
		/// With IsNullable set to false, XmlSerializer leaves the element out when the value is
		/// null instead of writing an xsi:nil element.
		/// </summary>
		[XmlElement(IsNullable = false)]
		public string InstallerName { get; set; }



		/// <summary>
		///     检测产品是否存在。
		/// </summary>
		[XmlElement("DetectInstall")]
		public DetectInstallType DetectInstall { get; set; }

		/// <summary>
		/// Get or set the path to launch application.
		/// </summary>
		[XmlElement("LaunchPath")]
		public string LaunchPath { get; set; }

		[XmlElement("LaunchByAppFamilyName")]
		public string LaunchByAppFamilyName { get; set; }
	}

	/// <summary>
	///     表示一个预安装检查项的类型。
	/// </summary>
	[Serializable]
	public class DetectInstallType
	{
		/// <summary>
		///     系统需求条件和程序是否被安装，是这两件事一起是真。
		/// </summary>
		[XmlElement("And", typeof(AndType))]
		[XmlElement("FileExists", typeof(FileExistsValidation))]
		[XmlElement("Not", typeof(NotType))]
		[XmlElement("Or", typeof(OrType))]
		[XmlElement("Registry", typeof(RegistryValidation))]

		public Object Item { get; set; }
	}


	/// <summary>
	/// Checks that a file exists. Paths starting with %LOCALAPPDATA% or %APPDATA% are resolved
	/// against the logged-in user's shell folders in HKEY_USERS. Any other path has its environment
	/// variables expanded, and if that file is absent, the Program Files twin of the path is tried.
	/// </summary>
	[Serializable]
	public class FileExistsValidation : IValidationMethod
	{
		[XmlAttribute]
		public string FileName { get; set; }

		public bool Validate()
        {
            // Starting empty means that a failure before any assignment ends in File.Exists(""),
            // which returns false.
            string filePath = string.Empty;

            // The SID is read before the try block, so an exception from this call is not caught
            // in this method.
            string curUserSid = UserInformationProvider.GetLoggedInUserSID();

            try
            {
                // The <SID> token in the key path is replaced with the user's SID. A missing value
                // gives null, and concatenating null below leaves only the rest of FileName.
                string localAppDataPath = Microsoft.Win32.Registry.GetValue(Constants.RegKeyFolders.Replace("<SID>", curUserSid), Constants.RegValueLocalAppData, null) as string;
                string appDataPath = Microsoft.Win32.Registry.GetValue(Constants.RegKeyFolders.Replace("<SID>", curUserSid), Constants.RegValueAppData, null) as string;
                // The prefix check ignores case, and the prefix is swapped by length, so
                // "%localappdata%\x" is expanded as well.
                if (FileName.ToUpper().StartsWith("%LOCALAPPDATA%"))
                {
                    // For example, "%LocalAppData%\Tool\a.exe" becomes the user's Local AppData
                    // path followed by "\Tool\a.exe".
                    filePath = localAppDataPath + FileName.Substring("%LOCALAPPDATA%".Length);
                }
                else if (FileName.ToUpper().StartsWith("%APPDATA%"))
                {
                    filePath = appDataPath + FileName.Substring("%APPDATA%".Length);
                }
                else
                {
                    // The file path read from ‘Program Files' on one target device needs to read from ‘Program Files(x86)’ on another device, so use the environment virable to hardcode path
                    filePath = System.Environment.ExpandEnvironmentVariables(FileName);
                    if (File.Exists(filePath))
                        return true;

                    // The second try swaps the Program Files folder: "C:\Program Files
                    // (x86)\A\a.exe" becomes "C:\Program Files\A\a.exe", and the reverse also
                    // applies. Both tests are case-sensitive, and any "x86" anywhere in the path
                    // picks the first form.
                    filePath = filePath.Contains("x86") ? filePath.Replace("Program Files (x86)", "Program Files")
                            : filePath.Replace("Program Files", "Program Files (x86)");
                }

            }
            catch (Exception ex) { LogUtil.Logger.Error(ex.Message); }

			// For the AppData branches this is the only existence check, with no Program Files
			// swap.
			return File.Exists(filePath);
		}
	}

	/// <summary>
	/// True only if every child rule passes. It stops at the first failure, skips children that are
	/// not rules, and returns true for null or empty Items.
	/// </summary>
	public class AndType : LogicType
	{
		public override bool Validate()
        {
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    if (item is IValidationMethod && !(item as IValidationMethod).Validate())
                    {
                        return false;
                    }
                }
            }
            return true;
        }
	}

	/// <summary>
	/// True as soon as one child rule passes. Children that are not rules are skipped, and null,
	/// empty or all-failing Items give false.
	/// </summary>
	public class OrType : LogicType
	{
		public override bool Validate()
		{
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    if (item is IValidationMethod && (item as IValidationMethod).Validate())
                    {
                        return true;
                    }
                }
            }
            return false;
		}
	}

	/// <summary>
	/// Negates the first child that is a rule and ignores any children after it; with no such child
	/// it returns false.
	/// </summary>
	public class NotType : LogicType
	{
		public override bool Validate()
		{
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    if (item is IValidationMethod)
                    {
                        if ((item as IValidationMethod).Validate())
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
		}
	}

	/// <summary>
	/// Passes when the value named ValueName under Key, read as a string through
	/// SystemContextRegistrySystem, equals Value exactly.
	/// </summary>
	[Serializable]
	public class RegistryValidation : IValidationMethod
	{
		[XmlAttribute("Key")]
		public string Key { get; set; }

		[XmlAttribute("ValueName")]
		public string ValueName { get; set; }

		[XmlAttribute("Value")]
		public string Value { get; set; }

        public bool Validate()
		{
            bool ret = false;
            // All three attributes are required, and an empty one fails the check without touching
            // the registry.
            if (string.IsNullOrEmpty(Key) || string.IsNullOrEmpty(ValueName) || string.IsNullOrEmpty(Value))
            {
                return false;
            }
            try
            {
                string regValue = string.Empty;
                SystemContextRegistrySystem reg = new SystemContextRegistrySystem();
                Common.tvt_util.RegistryContainer container = reg.LoadContainer(this.Key);
                // A missing key or a missing value leaves ret false.
                if (container != null)
                {
                    Common.tvt_util.IContainerValue RegValue = container.GetValue(this.ValueName);
                    if (RegValue != null)
                    {
                        regValue = RegValue.GetValueAsString();
                        // String == is ordinal and case-sensitive, so "1" does not match "01", and
                        // "Yes" does not match "yes".
                        if (regValue == Value)
                            ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the key, the value name and the expected value, and keeps ret false, so a
                // lookup error counts as no match.
                LogUtil.Logger.Error("Exception while validating the " + this.Key + "\\" + this.ValueName + "=" + this.Value);
            }
            return ret;
		}
	}

	/// <summary>
	/// Passes when PackageLocator reports a UWP package with the family name in Value as installed;
	/// an empty Value or a lookup exception gives false.
	/// </summary>
	[Serializable]
	public class AppFamilyNameValidation : IValidationMethod
	{
		[XmlAttribute]
		public string Value { get; set; }

		public bool Validate()
		{
			if (string.IsNullOrEmpty(Value))
			{
				return false;
			}
			bool ret = false;
			try
			{
				ret = new PackageLocator().IsUWPInstalled(Value);
			}
			catch (Exception e)
			{
				LogUtil.Logger.Error("Exception while validating the " + this.Value);
			}
			return ret;
		}
	}

	/// <summary>
	/// Represent a struct for each install process.
	/// </summary>
	[Serializable]
	public class InstallType
	{
		/// <summary>
		/// Get or set CmdLine for execute.
		/// </summary>
		[XmlElement("CmdParameter")]
		public CmdLineType CmdParameter { get; set; }
		/// <summary>
		/// Get or set the  list of success code.
		/// </summary>
		[XmlArray("Result")]
		[XmlArrayItem(typeof(ReturnCode))]
		public List<ReturnCode> Result { get; set; }

		/// <summary>
		/// Get or set the value to decide whether the item will be displayed.
		/// </summary>
		[XmlAttribute("Visible")]
		public bool Visible { get; set; } = true;
	}

	/// <summary>
	/// One entry of InstallType.Result: an integer code, its kind and comment text. The element is
	/// named ReturnCode after the type, for example &lt;ReturnCode Value="0"
	/// Type="..."&gt;note&lt;/ReturnCode&gt;.
	/// </summary>
	[Serializable]
	public class ReturnCode
	{
		[XmlAttribute]
		public int Value { get; set; }

		[XmlAttribute]
		public ReturnCodeType Type { get; set; }

		[XmlText]
		public String ResultComment { get; set; }
	}

	[Serializable]
	public class LocationType
	{
		[XmlAttribute("IsCab")]
		public bool IsCab { get; set; }

		[XmlAttribute("CabFileName")]
		public string CabFileName { get; set; }

		/// <summary>
		/// The XML attribute is spelled Urltype, with a lowercase t, unlike the property name.
		/// </summary>
		[XmlAttribute("Urltype")]
		public UrlType UrlType { get; set; }

		[XmlText]
		public string Url { get; set; }


	}

	[Serializable]
	public class CmdLineType
	{
		/// <summary>
		/// Get or set context information for the application which will be executed.
		/// </summary>
		[XmlAttribute("Context")]
		public InstallContext Context { get; set; }

		/// <summary>
		/// This is the command text itself, while Context travels as an attribute of the same
		/// element.
		/// </summary>
		[XmlText]
		public string Content { get; set; }
	}

	public class Constants
	{
		/// <summary>
		/// FileExistsValidation replaces &lt;SID&gt; with the logged-in user's SID to reach that
		/// user's hive.
		/// </summary>
		public const string RegKeyFolders = @"HKEY_USERS\<SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
		public const string RegValueAppData = "AppData";
		/// <summary>
		/// This value name under Shell Folders contains a space.
		/// </summary>
		public const string RegValueLocalAppData = "Local AppData";
	}


    /// <summary>
    /// Common for system update uwp and addin
    /// Represents an application list item of type from the registry XML data.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot]
    public class ApplicationList
    {
        /// <summary>
        /// XmlElement on the list writes each entry as a repeated Application element directly
        /// under the root with no wrapper, unlike CommonDownloadAndInstallCatalog below.
        /// </summary>
        [XmlElement("Application")]
        public List<Application> Applications { get; set; }

        [Serializable()]
        public class Application
        {
            /// <summary>
            /// ID is left out of the XML when null rather than written as nil.
            /// </summary>
            [XmlElement(IsNullable = false)]
            public string ID { get; set; }

            [XmlElement]
            public string DescriptionFileLocation { get; set; }

        }
    }
    /// <summary>
    /// A catalog whose entries sit inside an Applications wrapper, each naming an app, its install
    /// command, its URL and a CRC; the list starts empty.
    /// </summary>
    [Serializable()]
    public class CommonDownloadAndInstallCatalog
    {
        [XmlArray("Applications")]
        [XmlArrayItem("Application", typeof(CommonDownloadAndInstallCatalog.Application))]
        public List<CommonDownloadAndInstallCatalog.Application> Applications { get; set; } = new List<CommonDownloadAndInstallCatalog.Application>();


        [Serializable]
        public class Application
        {
            /// <summary>
            /// Gets or sets the value of app name.
            /// </summary>
            [XmlElement]
            public string ApplicationName { get; set; }

            /// <summary>
            /// Gets or sets the value of installcommand.
            /// </summary>
            [XmlElement]
            public string InstallCommand { get; set; }

            /// <summary>
            /// Gets or sets the value of url.
            /// </summary>
            [XmlElement]
            public string Url { get; set; }

            /// <summary>
            /// Gets or sets the value of crc code.
            /// </summary>
            [XmlElement]
            public string CRC { get; set; }

        }
    }
}
