/*
 * Holds process-wide state and startup steps. Context.I holds the log manager and the window
 * manager, and Global holds the application context, the account repository and the current
 * account. Config loads the user's settings lazily from Config.xml. Bootstraper chooses the data
 * folder, log file and web settings. Context.I must exist before SetupLogger, and SetupDatabase
 * should run before the first use of Config.Instance, because the instance is loaded from the
 * folder set at that moment.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using SOS.SharedContext;
using SOS.SharedContext.Logging;
using SOSOnlineBackup.Client.Library.AppServices;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.MVP.Core;
using SOSOnlineBackup.Client.Library.Repositories;

namespace SOSOnlineBackup.Client.Library
{
    /// <summary>
    /// The shared context: the log and the open windows.
    /// </summary>
    public sealed class Context : IDisposable
    {
        /// <summary>
        /// Null until the shared-context initializer sets it.
        /// </summary>
        public static Context I { get; internal set; }

        public LogManager LogManager { get; } = new LogManager();

        public WindowManager WindowManager { get; } = new WindowManager();

        public void Dispose()
        {
            // Disposing closes the log file; the window list is left as it is.
            LogManager.Dispose();
        }
    }

    public static class Global
    {
        public static IContext Context { get; set; }

        public static bool IsSilentMode { get; set; }

        public static AccountRepository AccountRepository { get; set; }

        public static Account Account { get; set; }

        public static SynchronizationContext MainSynchronizationContext { get; set; }
    }

    /// <summary>
    /// The user's settings, an XML file in the data folder.
    /// </summary>
    public class Config
    {
        private static Config _instance;

        public static Config Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Loaded once, from the data folder set at first access; a later change of
                    // DataFolder does not reload it, although Save writes to the new path.
                    _instance = File.Exists(FilePath) ? Load() : new Config();
                }
                return _instance;
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Bootstraper.DataFolder, "Config.xml"); }
        }

        public bool AutoLogin { get; set; }

        /// <summary>
        /// A new Config shows the wizard; a loaded file overrides this only when it has a
        /// ShowWizard element.
        /// </summary>
        public bool ShowWizard { get; set; } = true;

        public string LastLogin { get; set; }

        public Guid InstallationId { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// Read from the application's config file when the object is constructed; if the saved
        /// file has no ServiceUrl element, this value remains.
        /// </summary>
        public string ServiceUrl { get; set; } = ConfigurationManager.AppSettings["ServiceUrl"];

        public string ProductId { get; set; }

        public string Proxy { get; set; }

        public void Save()
        {
            using (var stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(Config)).Serialize(stream, this);
            }
        }

        private static Config Load()
        {
            using (var stream = File.OpenRead(FilePath))
            {
                return (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
            }
        }
    }

    public static class Bootstraper
    {
        /// <summary>
        /// The data folder, %APPDATA%\SStorage unless SetupDatabase named another.
        /// </summary>
        public static string DataFolder { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SStorage");

        /// <summary>
        /// The address of the online backup service.
        /// </summary>
        public static string ServiceAddress { get; private set; }

        public static void SetupLogger(string folder = null, string fileName = null)
        {
            // With no folder given, the log goes to the data folder; with no file name, it is
            // SStorage.log.
            folder = folder ?? DataFolder;
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            Context.I.LogManager.SetFile(Path.Combine(folder, fileName ?? "SStorage.log"));
        }

        public static void SetupDatabase(string folder = null)
        {
            // A null folder keeps the current data folder.
            DataFolder = folder ?? DataFolder;
            Directory.CreateDirectory(DataFolder);
            // The repository reads DataFolder on each call, so it uses whatever folder is current.
            Global.AccountRepository = new AccountRepository();
        }

        /// <summary>
        /// TLS 1.2, the proxy (the given one, else InternetSettings) and the service address (the given
        /// one, else Config.ServiceUrl).
        /// </summary>
        public static void SetupWeb(string serviceAddress = null, string proxyAddress = null, bool bypassProxyOnLocal = false)
        {
            // The OR adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (proxyAddress == null)
            {
                InternetSettings.Instance.ApplyProxy();
            }
            else
            {
                WebRequest.DefaultWebProxy = new WebProxy(proxyAddress, bypassProxyOnLocal);
            }
            // May be the first access to Config.Instance, which loads the file from the current
            // data folder.
            ServiceAddress = serviceAddress ?? Config.Instance.ServiceUrl;
        }
    }

    public static class LocalizationManager
    {
        /// <summary>
        /// Config.Language, else the system's UI culture.
        /// </summary>
        public static CultureInfo GetApplicationCulture()
        {
            // An unknown culture name in the config throws CultureNotFoundException.
            return string.IsNullOrEmpty(Config.Instance.Language) ? CultureInfo.InstalledUICulture : new CultureInfo(Config.Instance.Language);
        }

        public static void SetAppCultureToCurrentThread()
        {
            var culture = GetApplicationCulture();
            // Sets both formatting and the resource language for the calling thread only.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }

    public static class BuildLoader
    {
        /// <summary>
        /// Lazy builds the object once, on first access, and is thread-safe by default.
        /// </summary>
        private static readonly Lazy<Core.Build> _build = new Lazy<Core.Build>(() => new Core.Build());

        public static Core.Build Build
        {
            get { return _build.Value; }
        }
    }
}
