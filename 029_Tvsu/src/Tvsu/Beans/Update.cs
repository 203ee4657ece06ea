using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tvt.FileDownloader;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Beans
{
    /// <summary>
    /// One update of the catalogue found for this machine: its package descriptor, where the descriptor and the
    /// package's files are, what detection found (installed version, devices, co-requisites) and its state.
    /// </summary>
    public class Update
    {
        public Update()
        {
        }

        /// <summary>The update a package descriptor file describes (read from the stream, its path given).</summary>
        public Update(string xmlPath, Stream descriptor)
        {
            if (descriptor.CanSeek)
            {
                descriptor.Position = 0;
            }
            Package = Tvt.Util.Serializer.Deserialize<Package>(new StreamReader(descriptor).ReadToEnd());
            Id = Package.Id;
            Title = Package.Title ?? Package.Name;
            Summary = Package.Summary;
            FileName = Path.GetFileName(xmlPath);
        }

        /// <summary>The language the update texts are in.</summary>
        public static string Language { get; set; } = "en";

        public string Id { get; set; }

        public string Title { get; set; }

        public string Summary { get; set; }

        public string Category { get; set; }

        public Package Package { get; set; } = new Package();

        public UpdateDetector Detector { get; set; }

        public UpdateStatus Status { get; set; }

        public string Source { get; set; }

        public RepositoryTypes RepositoryType { get; set; }

        /// <summary>The server folder (URL) the descriptor and the package's files are in.</summary>
        public string ServerURL { get; set; }

        public string RepositoryLocation { get; set; }

        /// <summary>The local folder the descriptor and the package's files are downloaded to (ends in a separator).</summary>
        public string LocalPath { get; set; }

        /// <summary>The descriptor's file name.</summary>
        public string FileName { get; set; }

        public string XMLSHA256 { get; set; }

        public long XMLFileSize { get; set; }

        public long DownloadSize => Package?.Files?.Installers?.Sum(f => f.Size) ?? 0;

        /// <summary>Disk space the download and the install take (twice the download).</summary>
        public long DiskSpaceNeeded => DownloadSize * 2;

        /// <summary>Install (or decline) time, in ticks.</summary>
        public long InstallDate { get; set; }

        /// <summary>Whether the package's descriptor carries a highlight text (Viewer/Text) to show with it.</summary>
        public bool Is_registry_highlight => !string.IsNullOrEmpty(Package?.Viewer?.Hl_Text);

        /// <summary>The package's severity, as text.</summary>
        public string Severity => Package?.Severity?.Type.ToString();

        public long DeferredDate { get; set; }

        public bool IngoreUpdate { get; set; }

        /// <summary>Whether the package's licence is shown before its install.</summary>
        public bool DisplayLicense { get; set; }

        public bool IsForPrefetch { get; set; }

        public string HardwareId { get; set; }

        /// <summary>PnP ids of the devices the update's detection rules name.</summary>
        public List<string> PnpIds { get; set; } = new List<string>();

        /// <summary>The update's driver rules (hardware ids with the driver version they bring).</summary>
        public List<DriverElement> DriverElements { get; set; } = new List<DriverElement>();

        /// <summary>Makes the detector (co-requisite and child updates) when it is not made yet.</summary>
        public void LoadUpdateDetector(bool reload)
        {
            if (Detector == null || reload)
            {
                Detector = new UpdateDetector();
            }
        }

        /// <summary>The package's descriptor file (one FileToDownloadBean).</summary>
        public ArrayList GetXmlDescriptorFile()
        {
            return new ArrayList
            {
                new FileToDownloadBean
                {
                    ServerPath = (ServerURL ?? string.Empty).TrimEnd('/') + "/" + FileName,
                    LocalPath = Path.Combine(LocalPath ?? string.Empty, FileName ?? string.Empty),
                    CRC = XMLSHA256,
                    Size = XMLFileSize,
                },
            };
        }

        /// <summary>The package's install command and the return codes that mean the user canceled.</summary>
        public InstallCommands GetInstallCommands => new InstallCommands
        {
            InstallCommand = Package?.Install?.Cmdline?.FirstOrDefault()?.Commad?.Trim(),
            RCcancel = Package?.Install?.RCcancel ?? string.Empty,
            InfFile = Package?.Install?.InfFile,
        };

        /// <summary>The version detection found installed.</summary>
        public string GetDetectVersion()
        {
            return Package?.InstalledVersion ?? string.Empty;
        }

        public ArrayList GetInstallerFiles() => Beans(Package?.Files?.Installers);

        public ArrayList GetReadmeFiles() => Beans(Package?.Files?.Readmes);

        public ArrayList GetLicenseFiles() => Beans(Package?.Files?.Licenses);

        public ArrayList GetExternalFiles() => Beans(Package?.Files?.Externals);

        private ArrayList Beans(FileList files)
        {
            var list = new ArrayList();
            foreach (var file in files ?? new FileList())
            {
                list.Add(new FileToDownloadBean
                {
                    ServerPath = (ServerURL ?? string.Empty).TrimEnd('/') + "/" + file.Name,
                    LocalPath = Path.Combine(LocalPath ?? string.Empty, file.Name),
                    CRC = file.CRC,
                    Size = file.Size,
                });
            }
            return list;
        }
    }

    /// <summary>
    /// What detection found about an update's relations: updates that must be installed with it (null when none: the
    /// installer takes any list, an empty one too, as coreqs to fail with the update), and updates it contains.
    /// </summary>
    public class UpdateDetector
    {
        public Update[] CoreqUpdates { get; set; }

        public Update[] ChildUpdates { get; set; } = new Update[0];
    }

    /// <summary>
    /// A driver rule of an update's detection: the hardware ids it applies to and the version it installs.
    /// </summary>
    public class DriverElement
    {
        public string[] HardwareID { get; set; }

        public string Version { get; set; }
    }
}
