using System;
using System.Xml.Serialization;

namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// A package descriptor of the update catalogue (one XML file per package): what it is, how urgent, what it
    /// needs afterwards, its files and how it installs.
    /// </summary>
    [XmlRoot("Package")]
    public class Package
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("version")] public string Version { get; set; }
        [XmlAttribute("hide")] public bool Hide { get; set; }
        [XmlElement("Title")] public string Title { get; set; }
        [XmlElement("Summary")] public string Summary { get; set; }

        /// <summary>The version installed on this machine (set by detection; empty when none is).</summary>
        [XmlIgnore] public string InstalledVersion { get; set; } = string.Empty;

        /// <summary>The folder (URL or path) the package's files are in.</summary>
        [XmlElement("Path")] public string Path { get; set; }

        [XmlElement("ReleaseDate")] public DateTime ReleaseDate { get; set; }
        [XmlElement("Vendor")] public VendorElement Vendor { get; set; } = new VendorElement();
        [XmlElement("PackageType")] public PackageTypeElement PackageType { get; set; }
        [XmlElement("Severity")] public SeverityElement Severity { get; set; }
        /// <summary>A severity that replaces the package's own for this machine (the policy filters then don't apply).</summary>
        [XmlElement("SeverityOverride")] public SeverityElement SeverityOverride { get; set; }
        [XmlElement("Reboot")] public RebootElement Reboot { get; set; }
        [XmlElement("Brand")] public BrandElement Brand { get; set; }
        [XmlArray("Restrictions"), XmlArrayItem("Restriction")] public string[] Restriction { get; set; } = new string[0];
        [XmlElement("Viewer")] public ViewerElement Viewer { get; set; } = new ViewerElement();
        [XmlElement("Files")] public FilesElement Files { get; set; } = new FilesElement();
        [XmlElement("Install")] public InstallElement Install { get; set; } = new InstallElement();

        /// <summary>The rules that tell the package is for this machine (none: it is).</summary>
        [XmlElement("Dependencies")] public Tvt.DataTypes.DetectInstallType Dependencies { get; set; }

        /// <summary>The rules that tell the package is already installed.</summary>
        [XmlElement("DetectInstall")] public Tvt.DataTypes.DetectInstallType DetectInstall { get; set; }
    }

    public class VendorElement
    {
        [XmlText] public string VendorValue { get; set; }
    }

    public class PackageTypeElement
    {
        [XmlAttribute("type")] public PackageType Type { get; set; }
    }

    public class SeverityElement
    {
        [XmlAttribute("type")] public SeverityType Type { get; set; }
    }

    public class RebootElement
    {
        [XmlAttribute("type")] public RebootType Type { get; set; }
    }

    public class BrandElement
    {
        [XmlAttribute("type")] public Brand Type { get; set; }
    }

    /// <summary>The message shown before the install.</summary>
    public class ViewerElement
    {
        [XmlElement("Text")] public string Hl_Text { get; set; }
    }

    /// <summary>One file of a package: its name, size and SHA-256 hash.</summary>
    public class FileElement
    {
        [XmlElement("Name")] public string Name { get; set; }
        [XmlElement("Size")] public long Size { get; set; }
        [XmlElement("CRC")] public string CRC { get; set; }
    }

    public enum FileListType
    {
        Installer,
        Readme,
        License,
        External,
        AppIcon,
    }

    /// <summary>The files of one kind of a package.</summary>
    public class FileList : System.Collections.Generic.List<FileElement>
    {
        public FileList()
        {
        }

        public FileList(FileListType type)
        {
            Type = type;
        }

        [XmlIgnore] public FileListType Type { get; set; }
    }

    public class FilesElement
    {
        [XmlArray("Installer"), XmlArrayItem("File")] public FileList Installers { get; set; } = new FileList(FileListType.Installer);
        [XmlArray("Readme"), XmlArrayItem("File")] public FileList Readmes { get; set; } = new FileList(FileListType.Readme);
        [XmlArray("License"), XmlArrayItem("File")] public FileList Licenses { get; set; } = new FileList(FileListType.License);
        [XmlArray("External"), XmlArrayItem("File")] public FileList Externals { get; set; } = new FileList(FileListType.External);
        [XmlArray("AppIcon"), XmlArrayItem("File")] public FileList AppIcons { get; set; } = new FileList(FileListType.AppIcon);
    }

    /// <summary>How the package installs: an installer command run in the package's download folder.</summary>
    public enum InstallType
    {
        cmd,
        inf,
    }

    public class InstallElement
    {
        [XmlAttribute("type")] public InstallType Type { get; set; }
        /// <summary>Return codes (comma-separated, ranges as a-b) by which the installer says the user canceled.</summary>
        [XmlAttribute("rccancel")] public string RCcancel { get; set; }
        [XmlElement("Cmdline")] public CmdlineElement[] Cmdline { get; set; } = new CmdlineElement[0];
        [XmlElement("InfFile")] public string InfFile { get; set; }
    }

    public class CmdlineElement
    {
        [XmlText] public string Commad { get; set; }
    }
}
