/*
 * Finds help-center update packages for this machine. For each machine type it fetches a small
 * descriptor XML from the selection server, reads the catalog location and the catalog's SHA-256
 * checksum from it, downloads or reuses the catalog, and turns the package entries that match the
 * OS language into Update objects on the session. PreProcess checks the vendor and the server
 * URLs, Start runs the work on a background thread and waits for it, and PostProcess turns the
 * collected errors into a thrown exception or a session warning before marking the session
 * CANDIDATE. The expected catalog checksum lives in one shared byte buffer that stays protected in
 * memory between uses. It is also stored DPAPI-encrypted in the registry, so a cached catalog can
 * still be validated when a fresh download does not match. Errors are collected per machine type
 * instead of being thrown, so one failing machine type does not stop the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Tvsu.Beans;
using Tvsu.ConnectionSettings;
using Tvsu.Egather;
using Tvsu.Environment;
using Tvsu.FileDownloader;
using Tvsu.Sdk.Event;
using Tvsu.Util;
using Tvt.ConnectionSettings;
using Tvt.FileDownloader;
using Tvt.Helpcenter;
using Tvt.Helpcenter.Quest;
using Tvt.Util;
using Client.tvsu_accesspry;

namespace Tvsu.Engine.Process
{
	public class HelpCenterQuestProcess : AbstractProcess
	{
		/// <summary>
		/// Holds the server URLs and local paths for one machine type's descriptor and catalog.
		/// GetAndParseCatalogDescriptorFile and GetCatalogFileLocation fill it, and
		/// DownloadCatalogFile and GetDescriptors read it.
		/// </summary>
		public class CatalogInfo
		{
			public string UrlOfCatalogDescritorFile;

			public string LocalCatalogDescritorFile;

			public string UrlOfCatalogFile;

			public string LocalCatalogFile;

			public string CatalogDescriptorFileName;
		}

		private readonly string ProcessName = "HelpCenterQuestProcess";

		private readonly string GROUPPROCESSNAME = "HelpCenterGroup";

		private readonly string EVRITRA_HELP_CENTER = "Evritra Help Center";

		private EnvironmentManager environment = EnvironmentManager.Instance;

		private Thread launchHCP;

		private Thread egathr;

		private Update[] updates;

		private EgatherParser parser;

		private string os;

		private string oslanguage;

		private string clientLevel;

		private string[] certificates;

		/// <summary>
		/// Local mirror root for package descriptors; SetUpdates builds each update's file name
		/// from it.
		/// </summary>
		private string sessionTemp = EnvironmentManager.GetAppDataFolder() + "session\\Repository\\";

		/// <summary>
		/// An error that fails the whole process; PostProcess throws it before it looks at any
		/// per-machine-type error.
		/// </summary>
		private Exception commonGex;

		/// <summary>
		/// Per-machine-type errors keyed by MTM. An entry is cleared before each retry, so only the
		/// last attempt's error remains.
		/// </summary>
		private Dictionary<string, Exception> catalogGex = new Dictionary<string, Exception>();

		/// <summary>
		/// Package entries collected across all machine types. SetUpdates converts them once the
		/// loop over machine types has finished.
		/// </summary>
		private List<Descriptor> descriptors = new List<Descriptor>();

		private ConnectionSettingsBean connection;

		private List<string> mtmList = new List<string>();

		private bool isCancelled;

		/// <summary>
		/// Position of this repository in the search and the repository count; they are used only
		/// in the progress text shown by PreProcess.
		/// </summary>
		private int indexRep = -1;

		private int totalReps = -1;

		private LocalRepository.searchingFolderDelegate sfolderDelegate;

		private int retryLimit;

		private int retryWaitTime;

		private bool bForDockFirmware;

		/// <summary>
		/// Expected SHA-256 of the current catalog, as UTF-16 bytes. It is kept protected in
		/// memory, and every read through crcOfCatalogFile must sit between an UnProtect and a
		/// Protect call. Each machine type overwrites it when its descriptor is parsed.
		/// </summary>
		private byte[] crcByteOfCatalogFile = new byte[0];

		private int percentage;

		public string crcOfCatalogFile
		{
			get
			{
				// Trailing NUL characters are trimmed, so zero bytes left at the end of the buffer
				// do not take part in the string comparisons.
				return Encoding.Unicode.GetString(crcByteOfCatalogFile).TrimEnd("\0".ToCharArray());
			}
			set
			{
				if (value != null)
				{
					crcByteOfCatalogFile = Encoding.Unicode.GetBytes(value);
				}
				else
				{
					crcByteOfCatalogFile = null;
				}
			}
		}

		public override string processName => ProcessName;

		public override string GroupProcessName => GROUPPROCESSNAME;

		/// <summary>
		/// A fresh event is built on every read, carrying the current Percentage, which only
		/// GetDescriptors raises (to 100).
		/// </summary>
		public override IEvent progress => new CommonProcessEvent
		{
			Progress = Percentage,
			ProcessName = processName,
			GroupProcessName = GROUPPROCESSNAME
		};

		private int Percentage
		{
			get
			{
				return percentage;
			}
			set
			{
				percentage = value;
			}
		}

		public HelpCenterQuestProcess()
		{
		}

		/// <summary>
		/// The retry settings used by LaunchHelpCenterProcess are fixed here: 2 retries with a
		/// 10-second wait, so a descriptor can be requested up to three times.
		/// </summary>
		public HelpCenterQuestProcess(int nIndex, int nTotal, LocalRepository.searchingFolderDelegate sfDelegate, bool forDockFirmware = false)
		{
			bForDockFirmware = forDockFirmware;
			indexRep = nIndex;
			totalReps = nTotal;
			sfolderDelegate = sfDelegate;
			try
			{
				retryLimit = 2;
				retryWaitTime = 10;
			}
			catch (Exception)
			{
				LogUtil.Logger.Error("Exception while getting retryLimit and retryWaitTime values.");
			}
		}

		/// <summary>
		/// Runs before Start. It reports the search phase and rejects the run early, before any
		/// network work, when the vendor is unknown or either server URL is malformed.
		/// </summary>
		public override void PreProcess()
		{
			KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.SearchingForPackages);
			// With nIndex 1 and nTotal 3 the delegate receives the help-center label followed by
			// "(1 of 3)".
			sfolderDelegate($"{EVRITRA_HELP_CENTER} ({indexRep} of {totalReps})");
			if (string.CompareOrdinal(environment.Vendor, "UNDEFINED") == 0)
			{
				throw new HelpCenterServiceDisableException("Quest is denied for non-Evritra systems.");
			}
			try
			{
				// IndexOf must be greater than 0, so a scheme has to come before "://". A bare
				// host or a string that starts with "://" goes to the invalid-server exception.
				// The trailing slash matches how the URLs are combined later.
				if (environment.SelectionServer.IndexOf(Uri.SchemeDelimiter) > 0)
				{
					_ = new Uri(environment.SelectionServer + "/");
				}
				else
				{
					throw new UriFormatException();
				}
			}
			catch (UriFormatException)
			{
				throw new HelpCenterInvalidServerException();
			}
			try
			{
				// Same scheme check for the package content server, which SetUpdates uses as the
				// base of every relative package URL.
				if (environment.HTTPSPackageServerName.IndexOf(Uri.SchemeDelimiter) > 0)
				{
					_ = new Uri(environment.HTTPSPackageServerName + "/");
				}
				else
				{
					throw new UriFormatException();
				}
			}
			catch (UriFormatException)
			{
				throw new PackageContentServerProtocolException();
			}
		}

		/// <summary>
		/// Egather runs on its own thread and is not waited for. Only the help-center thread is
		/// polled every 300 ms, so Start returns once the catalogs have been processed. The
		/// invariant culture keeps number and string parsing in that thread independent of the
		/// user's locale.
		/// </summary>
		public override void Start()
		{
			egathr = new Thread(LaunchEgather);
			egathr.Start();
			launchHCP = new Thread(LaunchHelpCenterProcess);
			launchHCP.CurrentCulture = CultureInfo.InvariantCulture;
			launchHCP.CurrentUICulture = CultureInfo.InvariantCulture;
			launchHCP.Start();
			while (launchHCP.IsAlive)
			{
				Thread.Sleep(300);
			}
		}

		/// <summary>
		/// isCancelled is checked only before each descriptor request. The thread aborts stop work
		/// in progress, and the method always ends by throwing UserCancelException.
		/// </summary>
		public override void Cancel()
		{
			isCancelled = true;
			LogUtil.Logger.Info("Begin threads aborting, because of a cancel command at HelpCenterQuestProcess");
			if (launchHCP != null)
			{
				launchHCP.Abort();
			}
			if (egathr != null)
			{
				egathr.Abort();
			}
			LogUtil.Logger.Info("Threads aborted, because of a cancel command at HelpCenterQuestProcess");
			throw new UserCancelException();
		}

		/// <summary>
		/// Error precedence: a common error is thrown first. If every machine type failed, the
		/// first machine type's error is thrown. If only some failed, the error of the first
		/// failing machine type in list order is recorded as a session warning and the run still
		/// reaches CANDIDATE.
		/// </summary>
		public override void PostProcess()
		{
			if (commonGex != null)
			{
				throw commonGex;
			}
			foreach (KeyValuePair<string, Exception> item in catalogGex)
			{
				LogUtil.Logger.Error("Exception in HelpCenterQuestProcess: " + item.Key + "+" + item.Value.Message);
			}
			if (catalogGex.Count > 0)
			{
				if (catalogGex.Count == mtmList.Count)
				{
					throw catalogGex[mtmList[0]];
				}
				foreach (string mtm in mtmList)
				{
					if (catalogGex.ContainsKey(mtm))
					{
						session.Gex = catalogGex[mtm];
						break;
					}
				}
			}
			session.SessionState = Session.State.CANDIDATE;
		}

		/// <summary>
		/// Thread body. It builds the machine-type list and the OS token, then handles each machine
		/// type on its own. Exceptions from one machine type go into catalogGex, and only failures
		/// outside that loop set commonGex.
		/// </summary>
		private void LaunchHelpCenterProcess()
		{
			try
			{
				LogUtil.Logger.Info("Launching HelpCenter");
				GetMtmList();
				GetQuestOS();
				foreach (string mtm in mtmList)
				{
					CatalogInfo catalogInfo = new CatalogInfo();
					int num = 0;
					bool flag = false;
					try
					{
						// Retry trace with retryLimit 2: after the first failure num becomes 1 and
						// the loop waits 10 s; after the second, num becomes 2 and it waits again;
						// after the third, num becomes 3 and it stops. The log shows attempt #0
						// and #1.
						while (true)
						{
							bool needTryAgain = false;
							if (catalogGex.ContainsKey(mtm))
							{
								catalogGex.Remove(mtm);
							}
							flag = GetAndParseCatalogDescriptorFile(ref needTryAgain, ref catalogInfo, mtm);
							if (flag || !needTryAgain)
							{
								break;
							}
							if (++num > retryLimit)
							{
								break;
							}
							LogUtil.Logger.Info("GetAndParseCatalogDescriptorFile - Failed request in attempt #" + (num - 1) + ", wait for " + retryWaitTime + " seconds.");
							Thread.Sleep(retryWaitTime * 1000);
						}
						// A descriptor that could not be fetched or parsed already has its error
						// in catalogGex, so the loop moves on to the next machine type.
						if (!flag)
						{
							continue;
						}
						// Order matters: DownloadCatalogFile may replace crcOfCatalogFile with the
						// registry copy, and GetDescriptors then checks the local file against
						// that value.
						DownloadCatalogFile(catalogInfo);
						GetDescriptors(oslanguage, catalogInfo);
						session.Sources.Add(catalogInfo.UrlOfCatalogFile);
					}
					catch (Exception ex2)
					{
						LogUtil.Logger.Error($"Parse catalog file error in mtm: {mtm} with exception: {ex2}");
						if (!catalogGex.ContainsKey(mtm))
						{
							catalogGex.Add(mtm, ex2);
						}
					}
				}
				// The response list is always replaced, even when no descriptor was found, so
				// later phases see an empty list instead of a stale one.
				session.UpdateResponse = new ArrayList();
				if (descriptors != null && descriptors.Count > 0)
				{
					SetUpdates(descriptors);
					Update[] array = updates;
					foreach (Update value in array)
					{
						session.UpdateResponse.Add(value);
					}
				}
			}
			catch (CatalogNotFoundException ex3)
			{
				// Only GetMtmList raises this type outside the per-machine-type try, and it does
				// so for a non-matching manufacturer. A machine whose manufacturer matches is not
				// failed here.
				if (!Device.Smbios.Manufacturer.ToLowerInvariant().Contains("evritra"))
				{
					commonGex = new CatalogNotFoundException(ex3.Message);
				}
			}
			catch (Exception ex4)
			{
				LogUtil.Logger.Error("An error ocurred while contacting the help center" + ex4.Message);
				commonGex = new DownloadException(ex4.Message);
			}
		}

		/// <summary>
		/// Loads the Egather parser on its own thread. Failures are only logged, so help-center
		/// processing continues without it.
		/// </summary>
		private void LaunchEgather()
		{
			LogUtil.Logger.Info("Launching Egather");
			try
			{
				parser = EgatherManager.Egather;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("HelpCenterQuestProcess: Launching Egather in LaunchEgather, ex:" + ex.Message);
			}
		}

		/// <summary>
		/// Builds the descriptor name and URLs into catalogInfo, fetches the descriptor over HTTP
		/// with the configured proxy, and parses the catalog location and checksum from it. It
		/// returns true on success. On a WebException it returns false, sets needTryAgain for
		/// status codes worth retrying, and records the error for the MTM. Other failures are
		/// thrown to the caller.
		/// </summary>
		private bool GetAndParseCatalogDescriptorFile(ref bool needTryAgain, ref CatalogInfo catalogInfo, string mtm)
		{
			string catalogDescriptorFileName = GetCatalogDescriptorFileName(mtm, os);
			bool result = false;
			needTryAgain = false;
			Uri uri = new Uri(environment.SelectionServer + "/" + catalogDescriptorFileName);
			catalogInfo.UrlOfCatalogDescritorFile = uri.ToString();
			catalogInfo.LocalCatalogDescritorFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session\\" + catalogDescriptorFileName);
			catalogInfo.CatalogDescriptorFileName = catalogDescriptorFileName;
			HttpWebRequest httpWebRequest = null;
			HttpWebResponse httpWebResponse = null;
			bool flag = false;
			Stream stream = null;
			try
			{
				SecurityProtocolUtil.SetSecurityProtocol();
				httpWebRequest = (HttpWebRequest)WebRequest.Create(catalogInfo.UrlOfCatalogDescritorFile);
				ConnectionSettings.ConnectionSettings connectionSettings = new ConnectionSettings.ConnectionSettings();
				ConnectionSettingsBean connectionSettingsBean = connectionSettings.GetConnectionForURL(catalogInfo.UrlOfCatalogDescritorFile);
				// A null proxy means a direct connection, so the system default proxy is replaced
				// with an empty one. A non-null proxy whose type is not one of the two
				// proxy-server types sets flag, and the request is refused below.
				WebProxy proxy = GetProxy(connectionSettingsBean);
				if (proxy != null)
				{
					if (connectionSettingsBean.ConnectionType == CONNECTION_TYPE.CT_AUTHENTICATED_PROXY_SERVER || connectionSettingsBean.ConnectionType == CONNECTION_TYPE.CT_PROXY_SERVER)
					{
						httpWebRequest.Proxy = proxy;
					}
					else
					{
						flag = true;
					}
				}
				else
				{
					httpWebRequest.Proxy = GlobalProxySelection.GetEmptyWebProxy();
				}
				// The cancel flag is checked before the network call, so a cancel during the retry
				// wait stops the next attempt.
				if (isCancelled)
				{
					LogUtil.Logger.Info("Cancelled when getting catalog");
					throw new UserCancelException("Cancelled when getting catalog");
				}
				if (!flag)
				{
					httpWebRequest.AllowAutoRedirect = true;
					httpWebRequest.Method = "GET";
					httpWebRequest.UserAgent = environment.HTTPCustomHeader;
					httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
					if (httpWebResponse != null)
					{
						stream = httpWebResponse.GetResponseStream();
					}
					else
					{
						throw new Exception("The HttpWebResponse for catalog descriptor file is null.");
					}
				}
				else
				{
					throw new Exception("Socks proxy not supported.");
				}
				try
				{
					if (stream != null)
					{
						if (!GetCatalogFileLocation(stream, ref catalogInfo))
						{
							LogUtil.Logger.Error("failed to GetCatalogFileLocation");
							throw new CatalogDescNotFoundException("Parse catalog descritor file failed!");
						}
						result = true;
					}
				}
				catch (XmlException)
				{
					LogUtil.Logger.Error("Catalog descriptor exists but empty");
					throw new CatalogDescEmptyException("Catalog descriptor exists but empty!");
				}
				return result;
			}
			catch (WebException ex)
			{
				LogUtil.Logger.Error("Failed to get catalog descriptor file:" + ex.Message);
				// With no network at all, retrying cannot help, so the whole help-center step is
				// reported as disabled instead of being recorded per machine type.
				if (!Tools.IsNetworkAvailable())
				{
					LogUtil.Logger.Error("Seems it is disconnected from network.");
					throw new HelpCenterServiceDisableException(ex.Message);
				}
				HttpWebResponse httpWebResponse2 = (HttpWebResponse)ex.Response;
				HttpStatusCode statusCode = HttpStatusCode.Unused;
				if (httpWebResponse2 != null)
				{
					statusCode = httpWebResponse2.StatusCode;
					// Success codes and 403, 404 and 410 are treated as final, while any other
					// status (for example 500 or 503) asks for another attempt. When the failure
					// has no response (such as a timeout), needTryAgain stays false, so nothing is
					// retried.
					switch (statusCode)
					{
					case HttpStatusCode.OK:
					case HttpStatusCode.Created:
					case HttpStatusCode.NoContent:
					case HttpStatusCode.ResetContent:
					case HttpStatusCode.PartialContent:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.NotFound:
					case HttpStatusCode.Gone:
						needTryAgain = false;
						break;
					default:
						needTryAgain = true;
						break;
					}
				}
				LogUtil.Logger.Error("failed to download catalog descriptor file");
				if (!catalogGex.ContainsKey(mtm))
				{
					catalogGex.Add(mtm, new CatalogDescNotFoundException(ex.Message));
				}
				return result;
			}
			finally
			{
				if (httpWebResponse != null)
				{
					httpWebResponse.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				stream = null;
			}
		}

		/// <summary>
		/// Returns null for the default connection type. Otherwise it builds a proxy from the host
		/// and optional port, adding credentials when authentication is needed. A missing host, or
		/// a missing user when authentication is required, throws ConnectException.
		/// </summary>
		private WebProxy GetProxy(ConnectionSettingsBean connBean)
		{
			WebProxy webProxy = null;
			NetworkCredential networkCredential = null;
			if (connBean.ConnectionType == CONNECTION_TYPE.CT_DEFAULT)
			{
				return null;
			}
			if (connBean.HostAddress != null)
			{
				webProxy = ((connBean.HostPort == 0) ? new WebProxy(connBean.HostAddress) : new WebProxy(connBean.HostAddress, connBean.HostPort));
				if (connBean.NeedsAuthentication)
				{
					if (connBean.User != null)
					{
						// When no password is stored, a null SecureString is passed, so the
						// credential carries only the user name.
						networkCredential = ((connBean.Password == null) ? connBean.NetworkCredential(connBean.User, (SecureString)null) : connBean.NetworkCredential(connBean.User, connBean.Password));
						webProxy.Credentials = networkCredential;
					}
					else
					{
						throw new Tvt.FileDownloader.ConnectException("Authentication required but not User was provided");
					}
				}
			}
			else
			{
				throw new Tvt.FileDownloader.ConnectException("The connection type was to a proxy server but not HostAddress was provided");
			}
			return webProxy;
		}

		/// <summary>
		/// Must be called while the checksum buffer is unprotected. Both callers sit between
		/// UnProtect and Protect. The bytes are DPAPI-encrypted for the current user,
		/// base64-encoded and stored under the descriptor file name.
		/// </summary>
		private void RecordCatalogCrc(string catalogKey)
		{
			byte[] inArray = ProtectedData.Protect(crcByteOfCatalogFile, null, DataProtectionScope.CurrentUser);
			RegistryHelper registryHelper = new RegistryHelper();
			string convertedString = Convert.ToBase64String(inArray);
			registryHelper.WriteValue("HKLM\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin\\CatalogCrc", catalogKey, convertedString, false, RegistryValueType.String);
		}

		/// <summary>
		/// Makes sure the local catalog matches the expected checksum. First it reuses an existing
		/// file that already matches. Next it downloads to a ".temp" file and swaps it in when the
		/// hash matches. As a last resort it accepts the existing file if it matches the checksum
		/// recorded in the registry. It returns true or throws.
		/// </summary>
		private bool DownloadCatalogFile(CatalogInfo catalogInfo)
		{
			if (File.Exists(catalogInfo.LocalCatalogFile))
			{
				SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
				string sHA256Hash = CrcGenerator.GetSHA256Hash(catalogInfo.LocalCatalogFile);
				LogUtil.Logger.Info("DownloadCatalogFile " + catalogInfo.LocalCatalogDescritorFile + sHA256Hash + "\n" + crcOfCatalogFile);
				if (string.Compare(sHA256Hash, crcOfCatalogFile, ignoreCase: true) == 0)
				{
					try
					{
						// The checksum is written only when missing, so repeated runs with an
						// unchanged catalog do not rewrite the registry.
						if (new RegistryHelper().QueryValue("HKLM\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin\\CatalogCrc", catalogInfo.CatalogDescriptorFileName, regTryWow32: false) == null)
						{
							RecordCatalogCrc(catalogInfo.CatalogDescriptorFileName);
						}
					}
					catch (Exception ex)
					{
						LogUtil.Logger.Error("Error when recording catalog crc to registry: " + ex.Message);
					}
					SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
					return true;
				}
				SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
			}
			string text = catalogInfo.LocalCatalogFile + ".temp";
			FileToDownloadBean fileToDownloadBean = new FileToDownloadBean();
			fileToDownloadBean.ServerPath = catalogInfo.UrlOfCatalogFile;
			fileToDownloadBean.LocalPath = text;
			GeneralDownloader generalDownloader = new GeneralDownloader();
			// A download failure throws CatalogNotFoundException. The per-machine-type catch in
			// LaunchHelpCenterProcess records it; the outer CatalogNotFoundException handler does
			// not see it.
			if (!generalDownloader.Download(fileToDownloadBean) || fileToDownloadBean.Status == DownloadStatus.FAILED)
			{
				LogUtil.Logger.Error("failed to download catalog file, fileBean.Status:" + fileToDownloadBean.Status.ToString());
				throw new CatalogNotFoundException(generalDownloader.ExceptionMessage);
			}
			SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
			if (string.Compare(CrcGenerator.GetSHA256Hash(text), crcOfCatalogFile, ignoreCase: true) == 0)
			{
				try
				{
					// The old catalog is deleted first because File.Move fails when the target
					// already exists.
					if (File.Exists(catalogInfo.LocalCatalogFile))
					{
						File.Delete(catalogInfo.LocalCatalogFile);
					}
					File.Move(text, catalogInfo.LocalCatalogFile);
					RecordCatalogCrc(catalogInfo.CatalogDescriptorFileName);
					return true;
				}
				catch
				{
					throw;
				}
				finally
				{
					SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
				}
			}
			// The fresh download did not match, so the temp file is dropped and the previously
			// cached catalog is checked against the checksum recorded when it was last accepted.
			try
			{
				if (File.Exists(text))
				{
					File.Delete(text);
				}
				try
				{
					string text2 = new RegistryHelper().QueryValue("HKLM\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin\\CatalogCrc", catalogInfo.CatalogDescriptorFileName, regTryWow32: false);
					if (text2 == null)
					{
						LogUtil.Logger.Error("CatalogCrc registry value not found for: " + catalogInfo.CatalogDescriptorFileName);
						throw new CatalogErrorException("CRC Match Failed");
					}
					byte[] array = ProtectedData.Unprotect(Convert.FromBase64String(text2.ToString()), null, DataProtectionScope.CurrentUser);
					// The registry checksum replaces the in-memory one, so GetDescriptors later
					// verifies the cached file against this older value.
					crcOfCatalogFile = Encoding.Unicode.GetString(array).TrimEnd("\0".ToCharArray());
					Array.Clear(array, 0, array.Length);
					string sHA256Hash2 = CrcGenerator.GetSHA256Hash(catalogInfo.LocalCatalogFile);
					if (string.Compare(crcOfCatalogFile, sHA256Hash2, ignoreCase: true) == 0)
					{
						return true;
					}
					throw new CatalogErrorException("CRC Match Failed");
				}
				catch (CatalogErrorException)
				{
					throw;
				}
				catch (Exception ex2)
				{
					LogUtil.Logger.Error("Failed to validate cached CRC from registry: " + ex2.Message);
					throw new CatalogErrorException("CRC Match Failed");
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
			}
		}

		/// <summary>
		/// Fills mtmList. A dock-firmware run uses only the dock machine type. Otherwise it adds
		/// the machine's own type when the manufacturer matches, plus every non-empty dock type. An
		/// empty list on a non-matching manufacturer throws CatalogNotFoundException.
		/// </summary>
		private void GetMtmList()
		{
			if (bForDockFirmware)
			{
				mtmList.Add(environment.DockMachineType);
				return;
			}
			string manufacturer = Device.Smbios.Manufacturer;
			if (manufacturer.ToLowerInvariant().Contains("evritra"))
			{
				mtmList.Add(environment.MTM);
			}
			DockManagement.DockMTList.ForEach(delegate (string dockMT)
			{
				if (!string.IsNullOrEmpty(dockMT))
				{
					mtmList.Add(dockMT);
				}
			});
			if (mtmList.Count == 0 && !manufacturer.ToLowerInvariant().Contains("evritra"))
			{
				throw new CatalogNotFoundException("Non-Evritra PC is detected: " + manufacturer);
			}
		}

		/// <summary>
		/// Maps the reported OS name to the short token used in descriptor file names, with
		/// "Undefined" for any other value. It also caches the OS language used to filter packages
		/// in GetDescriptors.
		/// </summary>
		private void GetQuestOS()
		{
			switch (environment.QOS)
			{
			case "Windows XP":
				os = "WinXP";
				break;
			case "Windows Vista":
				os = "WinVista";
				break;
			case "Windows 7":
				os = "Win7";
				break;
			case "Windows 8":
				os = "Win8";
				break;
			case "Windows 10":
				os = "Win10";
				break;
			case "Windows 11":
				os = "Win11";
				break;
			default:
				os = "Undefined";
				break;
			}
			oslanguage = environment.QOSLang;
			clientLevel = environment.ClientLevel;
			certificates = environment.Domains;
		}

		/// <summary>
		/// A name of exactly 5 characters (length checked before trimming) is kept whole. Otherwise
		/// the trimmed type is cut to its first 4 characters when it has at least 4. Example:
		/// "20XWCTO1WW" with "Win10" gives "20XW_Win10_DESC.xml". A null type gives an empty
		/// string.
		/// </summary>
		private string GetCatalogDescriptorFileName(string mtm, string questOS)
		{
			if (mtm != null)
			{
				if (mtm.Length == 5)
				{
					return $"{mtm.Trim()}_{questOS}_DESC.xml";
				}
				if (mtm.Trim().Length >= 4)
				{
					return $"{mtm.Trim().Substring(0, 4)}_{questOS}_DESC.xml";
				}
				return $"{mtm.Trim()}_{questOS}_DESC.xml";
			}
			return string.Empty;
		}

		/// <summary>
		/// Reads the root's child elements: "location" gives the catalog URL and "checksum" the
		/// expected hash. An XmlException is passed on unchanged, and an ArgumentException becomes
		/// a corrupted-location error. Any other failure clears the catalog fields and the checksum
		/// and returns false. It also returns false when no location was found.
		/// </summary>
		private bool GetCatalogFileLocation(Stream catalogDescritorFile, ref CatalogInfo catalogInfo)
		{
			try
			{
				string uri = null;
				// DTD processing is ignored and no resolver is set, so the descriptor cannot pull
				// in external entities.
				XPathDocument xPathDocument = new XPathDocument(XmlReader.Create(catalogDescritorFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
				catalogDescritorFile.Close();
				XPathNavigator xPathNavigator = xPathDocument.CreateNavigator();
				if (xPathNavigator.MoveToFirstChild())
				{
					XPathNodeIterator xPathNodeIterator = xPathNavigator.SelectChildren(XPathNodeType.Element);
					while (xPathNodeIterator.MoveNext())
					{
						if (xPathNodeIterator.Current.Name.Equals("location", StringComparison.Ordinal))
						{
							uri = xPathNodeIterator.Current.Value.Trim();
						}
						else if (xPathNodeIterator.Current.Name.Equals("checksum", StringComparison.Ordinal))
						{
							crcOfCatalogFile = xPathNodeIterator.Current.Value.Trim();
							// The checksum is protected right after it is stored. The next read of
							// crcOfCatalogFile runs while the buffer is protected, so a
							// 40-character value is rejected on the protected bytes.
							SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
							if (crcOfCatalogFile.Length == 40)
							{
								throw new Exception("Cannot process catalog file because the file CRC checksum is not SHA-256");
							}
						}
					}
				}
				if (uri == null)
				{
					return false;
				}
				// A URL with a scheme is sanitized. A file URL keeps only its path, resolved
				// against the selection server; any other scheme is used as is. A URL without a
				// scheme is relative to the selection server. In every case the local copy is the
				// bare file name under the session folder.
				if (uri.IndexOf(Uri.SchemeDelimiter) > -1)
				{
					uri = SecurePathSanitizer.SanitizeUri(uri);
					Uri locationUri = new Uri(uri);
					if (locationUri.Scheme == Uri.UriSchemeFile)
					{
						string catalogPath = uri.Substring(uri.IndexOf(Uri.SchemeDelimiter) + Uri.SchemeDelimiter.Length).TrimStart('/');
						string fileName = Path.GetFileName(catalogPath.Replace("/", "\\"));
						catalogInfo.UrlOfCatalogFile = new Uri(new Uri(environment.SelectionServer + "/"), catalogPath).ToString();
						catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session\\" + SecurePathSanitizer.SanitizeLocalPath(fileName));
					}
					else
					{
						catalogInfo.UrlOfCatalogFile = uri;
						catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session\\" + SecurePathSanitizer.SanitizeLocalPath(Path.GetFileName(uri)));
					}
				}
				else
				{
					if (uri.StartsWith("/"))
					{
						uri = uri.TrimStart('/');
					}
					catalogInfo.UrlOfCatalogFile = SecurePathSanitizer.SanitizeUri(new Uri(new Uri(environment.SelectionServer + "/"), uri).ToString());
					catalogInfo.LocalCatalogFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session\\" + SecurePathSanitizer.SanitizeLocalPath(Path.GetFileName(uri)));
				}
				LogUtil.Logger.Info($"Catalog file server path = {catalogInfo.UrlOfCatalogFile}, local path = {catalogInfo.LocalCatalogFile}, CRC = {crcOfCatalogFile}");
				return true;
			}
			catch (Exception ex)
			{
				if (ex is XmlException)
				{
					throw ex;
				}
				if (ex is ArgumentException)
				{
					throw new CatalogDescNotFoundException("The catalog location is corrupted.");
				}
				catalogInfo.LocalCatalogFile = null;
				catalogInfo.UrlOfCatalogFile = null;
				crcOfCatalogFile = null;
				LogUtil.Logger.Error("Failed to parse the Catalog Descriptor file." + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Verifies the local catalog's hash, then reads package entries in the fixed child order
		/// location, category, oslangs, checksum until a "Signature" element or the end of the
		/// entries. Entries that match the language are appended to descriptors. Any malformed
		/// entry throws CatalogErrorException and stops this catalog, but entries already appended
		/// stay in the list.
		/// </summary>
		private void GetDescriptors(string osLang, CatalogInfo catalogInfo)
		{
			if (catalogInfo.LocalCatalogFile == null || !File.Exists(catalogInfo.LocalCatalogFile))
			{
				throw new CatalogNotFoundException("localCatalogFile doesn't exist");
			}
			FileStream fileStream = new FileStream(catalogInfo.LocalCatalogFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			SUMemoryProtecter.UnProtect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
			if (string.Compare(CrcGenerator.GetSHA256Hash(fileStream), crcOfCatalogFile, ignoreCase: true) != 0)
			{
				SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
				if (fileStream != null)
				{
					fileStream.Close();
				}
				throw new CatalogErrorException("Failed to download Catalog file.");
			}
			SUMemoryProtecter.Protect(ref crcByteOfCatalogFile, MemoryProtectionScope.SameProcess);
			// Hashing read the stream to its end, so it is rewound before the XML is parsed from
			// it.
			fileStream.Position = 0L;
			XPathNavigator xPathNavigator;
			try
			{
				XPathDocument xPathDocument = new XPathDocument(XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
				fileStream.Close();
				xPathNavigator = xPathDocument.CreateNavigator();
				xPathNavigator.MoveToFirstChild();
				XPathNavigator xPathNavigator2 = xPathNavigator.Clone();
				xPathNavigator2.MoveToFirstAttribute();
				// The first attribute of the first node is taken as the package count. A count of
				// 0 returns without adding entries, and Percentage is left unchanged.
				int num = int.Parse(xPathNavigator2.Value);
				LogUtil.Logger.Info("Package count: " + num);
				if (num == 0)
				{
					return;
				}
				// The entries are expected as the children of the node that follows; each sibling
				// from there is handled as one package.
				xPathNavigator.MoveToNext();
				xPathNavigator.MoveToFirstChild();
			}
			catch (Exception ex)
			{
				if (fileStream != null)
				{
					fileStream.Close();
				}
				LogUtil.Logger.Error("Parse catalog file error: " + ex.Message);
				throw new CatalogErrorException();
			}
			do
			{
				try
				{
					XPathNavigator xPathNavigator3 = xPathNavigator.Clone();
					Descriptor descriptor = new Descriptor();
					if (xPathNavigator3.Name == "Signature")
					{
						break;
					}
					xPathNavigator3.MoveToFirstChild();
					if (xPathNavigator3.Name != "location")
					{
						throw new CatalogErrorException();
					}
					descriptor.Url = xPathNavigator3.Value.Trim();
					if (descriptor.Url.ToLower().StartsWith("http") && !descriptor.Url.ToLower().StartsWith("https"))
					{
						descriptor.Url = "https" + descriptor.Url.Substring(descriptor.Url.ToLower().IndexOf("http") + 4);
					}
					xPathNavigator3.MoveToNext();
					if (xPathNavigator3.Name != "category")
					{
						throw new CatalogErrorException();
					}
					descriptor.Category = xPathNavigator3.Value;
					xPathNavigator3.MoveToNext();
					if (xPathNavigator3.Name != "oslangs")
					{
						throw new CatalogErrorException();
					}
					// An oslangs element without children keeps the entry for every language.
					// Otherwise one child must equal the OS language, ignoring case, and "JA" in
					// the catalog also matches an OS language of "JP".
					if (xPathNavigator3.HasChildren)
					{
						bool flag = false;
						if (xPathNavigator3.MoveToFirstChild())
						{
							do
							{
								if (string.Compare(xPathNavigator3.Value.Trim(), osLang, ignoreCase: true) == 0 || (xPathNavigator3.Value.Trim().ToUpper() == "JA" && osLang.ToUpper() == "JP"))
								{
									flag = true;
									xPathNavigator3.MoveToParent();
									break;
								}
							}
							while (xPathNavigator3.MoveToNext());
						}
						if (!flag)
						{
							// Inside a do-while, continue jumps to the MoveToNext condition, so a
							// skipped entry still advances to the next sibling.
							continue;
						}
					}
					xPathNavigator3.MoveToNext();
					if (xPathNavigator3.Name != "checksum")
					{
						throw new CatalogErrorException();
					}
					// A 40-character checksum is not a SHA-256 value, so that single package is
					// skipped instead of failing the catalog.
					if (xPathNavigator3.Value.Trim().Length == 40)
					{
						LogUtil.Logger.Info($"Cannot process {descriptor.Url} because the package CRC checksum is not SHA-256");
						continue;
					}
					descriptor.SHA256 = xPathNavigator3.Value.Trim();
					// Only the URL, category, checksum and source come from the catalog. The
					// remaining fields get fixed placeholder values.
					descriptor.FileName = "PlaceHolder";
					descriptor.FileDescription = "PlaceHolder";
					descriptor.Version = "1.0.0.0";
					descriptor.ReleaseDate = "2011-1-1";
					descriptor.Size = 4096;
					descriptor.Mode = "ASCII";
					descriptor.Source = catalogInfo.UrlOfCatalogFile;
					descriptors.Add(descriptor);
				}
				catch (Exception ex2)
				{
					if (fileStream != null)
					{
						fileStream.Close();
					}
					LogUtil.Logger.Error("Parse catalog file error: " + ex2.Message);
					throw new CatalogErrorException();
				}
			}
			while (xPathNavigator.MoveToNext());
			Percentage = 100;
			LogUtil.Logger.Info("Finish Processing the catalog file.");
		}

		/// <summary>
		/// Turns each descriptor into an Update with its file name, local repository folder and
		/// server folder URL. A descriptor whose URL cannot be handled gets "NonExist"
		/// placeholders, so the other updates are still produced.
		/// </summary>
		private void SetUpdates(List<Descriptor> list)
		{
			updates = new Update[list.Count];
			string packageServer = environment.HTTPSPackageServerName;
			for (int i = 0; i < list.Count; i++)
			{
				Update update = new Update();
				Descriptor descriptor = list[i];
				try
				{
					// Trace for a relative URL "/pkg/abc_2_.xml": it becomes "pkg/abc_2_.xml", the
					// FileName is "abc_2_.xml", and the LocalPath is the session Repository folder
					// plus "abc\". The ServerURL is the package server followed by "/pkg/". File
					// URLs are resolved against the package server in the same way, while other
					// schemes keep their own host.
					if (descriptor.Url.IndexOf(Uri.SchemeDelimiter) > -1)
					{
						Uri uri = new Uri(descriptor.Url);
						if (uri.Scheme == Uri.UriSchemeFile)
						{
							string sessionDescriptorPath = sessionTemp + descriptor.Url.Substring(descriptor.Url.IndexOf(Uri.SchemeDelimiter) + Uri.SchemeDelimiter.Length).TrimStart('/').Replace("/", "\\");
							update.FileName = Path.GetFileName(sessionDescriptorPath);
							string repositoryFolder = sessionDescriptorPath.Substring(sessionDescriptorPath.LastIndexOf("\\") + 1);
							repositoryFolder = repositoryFolder.Replace("_2_.xml", "");
							repositoryFolder = EnvironmentManager.GetAppDataFolder() + "session\\Repository\\" + repositoryFolder + "\\";
							// Collapses any doubled backslash produced when the parts are joined.
							repositoryFolder = repositoryFolder.Replace("\\\\", "\\");
							update.LocalPath = repositoryFolder;
							string descriptorUrl = new Uri(new Uri(packageServer + "/"), descriptor.Url.Substring(descriptor.Url.IndexOf(Uri.SchemeDelimiter) + Uri.SchemeDelimiter.Length).TrimStart('/')).ToString();
							update.ServerURL = descriptorUrl.Substring(0, descriptorUrl.LastIndexOf("/") + 1);
						}
						else
						{
							string sessionDescriptorPath = sessionTemp + uri.AbsolutePath.Replace("/", "\\");
							update.FileName = Path.GetFileName(sessionDescriptorPath);
							string repositoryFolder = sessionDescriptorPath.Substring(sessionDescriptorPath.LastIndexOf("\\") + 1);
							repositoryFolder = repositoryFolder.Replace("_2_.xml", "");
							repositoryFolder = EnvironmentManager.GetAppDataFolder() + "session\\Repository\\" + repositoryFolder + "\\";
							repositoryFolder = repositoryFolder.Replace("\\\\", "\\");
							update.LocalPath = repositoryFolder;
							update.ServerURL = uri.ToString().Substring(0, uri.ToString().LastIndexOf("/") + 1);
						}
					}
					else
					{
						if (descriptor.Url.StartsWith("/"))
						{
							descriptor.Url = descriptor.Url.TrimStart('/');
						}
						string sessionDescriptorPath = sessionTemp + descriptor.Url.Replace("/", "\\");
						update.FileName = Path.GetFileName(sessionDescriptorPath);
						update.LocalPath = sessionDescriptorPath.Substring(0, sessionDescriptorPath.LastIndexOf("\\") + 1);
						string repositoryFolder = sessionDescriptorPath.Substring(sessionDescriptorPath.LastIndexOf("\\") + 1);
						repositoryFolder = repositoryFolder.Replace("_2_.xml", "");
						repositoryFolder = EnvironmentManager.GetAppDataFolder() + "session\\Repository\\" + repositoryFolder + "\\";
						repositoryFolder = repositoryFolder.Replace("\\\\", "\\");
						update.LocalPath = repositoryFolder;
						update.ServerURL = new Uri(new Uri(packageServer + "/"), descriptor.Url.Substring(0, descriptor.Url.LastIndexOf("/") + 1)).ToString();
					}
				}
				catch (Exception)
				{
					// These placeholder values are also set when the URL has no "/" to split on or
					// cannot be parsed as a Uri.
					update.FileName = "NonExist.foo";
					update.LocalPath = sessionTemp + "NonExist\\";
					update.ServerURL = packageServer + "/";
				}
				update.Category = descriptor.Category;
				update.XMLFileSize = descriptor.Size;
				update.RepositoryLocation = packageServer;
				update.XMLSHA256 = descriptor.SHA256;
				update.Source = descriptor.Source;
				updates[i] = update;
				LogUtil.Logger.Info(i + ".- " + updates[i].FileName + "Path: " + updates[i].LocalPath);
			}
		}
	}
}
