using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using SOS.Client.Core.Domain;
using SOS.Operations;
using SOS.SharedContext.Logging;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Rebrand;
using SOSOnlineBackup.SAgent.Contracts;

namespace SOSOnlineBackup.SAgent.Contracts
{
    public interface IAgentServiceClient
    {
        bool IsConnected { get; }
    }
}

namespace SOSOnlineBackup.Client.Library
{
    /// <summary>
    /// The connection to the local backup agent service.
    /// </summary>
    public sealed class AgentServiceClient : IAgentServiceClient
    {
        public static AgentServiceClient Instance { get; } = new AgentServiceClient();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The agent tells the users of one backup server apart by the installation id.
        /// </summary>
        public void Init()
        {
            IsConnected = BackupAgent.Connect(Config.Instance.InstallationId);
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Core.Recovery
{
    /// <summary>
    /// The application's own operation: working from the start, finished on Dispose.
    /// </summary>
    public sealed class AppWorkingOperation : Operation, IDisposable
    {
        private readonly Func<ILog> _log;

        public AppWorkingOperation(Func<ILog> log)
        {
            _log = log;
            Name = "Application";
            State = OperationState.Working;
        }

        /// <summary>
        /// Writes the state to the log, once the log exists.
        /// </summary>
        public void Publish()
        {
            var log = _log();
            if (log != null)
            {
                log.Info(ToString());
            }
        }

        public void Dispose()
        {
            State = OperationState.Finished;
            Publish();
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Tools.CrashReport
{
    public static class ProcessorUsage
    {
        private static readonly object _lock = new object();
        private static TimeSpan _lastProcessorTime;
        private static DateTime _lastReading = Process.GetCurrentProcess().StartTime;
        private static double _maximum;

        /// <summary>
        /// The CPU percentage of this process since the last reading (the start for the first one).
        /// </summary>
        public static double CpuUsageForCurrentProcess
        {
            get
            {
                lock (_lock)
                {
                    var processorTime = Process.GetCurrentProcess().TotalProcessorTime;
                    var now = DateTime.Now;
                    var usage = 100 * (processorTime - _lastProcessorTime).TotalMilliseconds / (now - _lastReading).TotalMilliseconds / Environment.ProcessorCount;
                    _lastProcessorTime = processorTime;
                    _lastReading = now;
                    _maximum = Math.Max(_maximum, usage);
                    return usage;
                }
            }
        }

        public static double MaximumCpuUsageForCurrentProcess
        {
            get { return _maximum; }
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Tools.Internet
{
    /// <summary>
    /// The machine's network availability.
    /// </summary>
    public class SystemInternetConnection
    {
        public SystemInternetConnection()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                var handler = AvailabilityChanged;
                if (handler != null)
                {
                    handler(e.IsAvailable);
                }
            };
        }

        public event Action<bool> AvailabilityChanged;

        public bool IsAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}

namespace SOSOnlineBackup.Client.Library.AppServices
{
    public class AuthService
    {
        /// <summary>
        /// Signs in at the online service (at serviceAddress, else Bootstraper's) and makes the
        /// account the global one; a stored account keeps its local state.
        /// </summary>
        public Account Auth(Credentials credentials, string mfaCode, string serviceAddress)
        {
            bool easyBackupAvailable;
            var securityType = OnlineBackupService.SignIn(serviceAddress ?? Bootstraper.ServiceAddress, credentials.Login, credentials.Password, mfaCode, out easyBackupAvailable);
            var account = Global.AccountRepository.Load(credentials.Login) ?? new Account { Login = credentials.Login, IsFirstAppLaunch = true };
            account.Password = credentials.Password;
            account.SecurityType = securityType;
            account.IsEasyBackupAvailable = easyBackupAvailable;
            Global.Account = account;
            return account;
        }
    }

    public class InternetSettings
    {
        public static InternetSettings Instance { get; } = new InternetSettings();

        /// <summary>
        /// The proxy of Config, else the system's.
        /// </summary>
        public void ApplyProxy()
        {
            WebRequest.DefaultWebProxy = string.IsNullOrEmpty(Config.Instance.Proxy) ? WebRequest.GetSystemWebProxy() : new WebProxy(Config.Instance.Proxy, true);
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Tools
{
    public static class ProductTools
    {
        /// <summary>
        /// Asks the online service for a product id when Config has none; the callback gets whether
        /// the product is activated.
        /// </summary>
        public static Task AddProductActivationAsync(Action<bool> done)
        {
            return Task.Run(() =>
            {
                var activated = false;
                try
                {
                    if (string.IsNullOrEmpty(Config.Instance.ProductId))
                    {
                        Config.Instance.ProductId = OnlineBackupService.ActivateProduct(Bootstraper.ServiceAddress, Config.Instance.InstallationId);
                        Config.Instance.Save();
                    }
                    activated = true;
                }
                catch (Exception e)
                {
                    SysLog.Error(e, "Product activation failed.");
                }
                if (done != null)
                {
                    done(activated);
                }
            });
        }
    }

    public static class EnvironmentChanger
    {
        /// <summary>
        /// Points the client at the service at url, named by its host; true when the address changed.
        /// </summary>
        public static bool ChangeEnvironment(string url, bool save)
        {
            Uri uri;
            ApplicationSettings.EnvironmentName = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
            if (url == Config.Instance.ServiceUrl)
            {
                return false;
            }
            Config.Instance.ServiceUrl = url;
            if (save)
            {
                Config.Instance.Save();
            }
            return true;
        }
    }

    public class AutoStartRegistry
    {
        private static readonly string _valueName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Deletes the program's value under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
        /// </summary>
        public void Remove()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key != null)
                {
                    key.DeleteValue(_valueName, false);
                }
            }
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Exceptions
{
    /// <summary>
    /// A refusal of the online service.
    /// </summary>
    public class SOSException : Exception
    {
        public SOSException(string message)
            : base(message)
        {
        }
    }
}
