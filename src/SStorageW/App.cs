/*
 * Runs the WPF desktop application as a single instance keyed by assembly name and version. The
 * first instance registers crash and exit handlers, initializes shared services, logging,
 * database, web access and culture, merges its resource dictionaries and starts a half-hourly CPU
 * usage log; a later one shuts itself down at startup. HandleSecondInstance reacts to a later
 * launch's arguments by shutting down or bringing a window forward, and the startupCompleted flag,
 * set whenever OnStartup ends, makes such a shutdown wait until startup has finished. Unhandled
 * exceptions on the UI thread or any other thread first get a connectivity check, then are logged
 * and shown in an error dialog.
 */
namespace SStorageW {
using System.Linq;
using System.Windows;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.Core.Recovery;
using SOSOnlineBackup.Client.Library.Tools.CrashReport;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Exceptions;
using SOS;
using SOS.SharedContext;
using SOS.SharedContext.Logging;
using SOS.Client.Core;
using SOS.Operations;
using SOS.UI.Shared;
public sealed partial class App : System.Windows.Application
, ISingleInstanceHandler {
    /// <summary>
    /// Static so the static exception handlers can use it; it stays null until InitializeServices
    /// assigns it.
    /// </summary>
    static ILog
     log;
    AppWorkingOperation
     workingOperation;
    /// <summary>
    /// Volatile because a thread-pool task in HandleSecondInstance polls it while the UI thread
    /// sets it.
    /// </summary>
    volatile bool startupCompleted;
    /// <summary>
    /// Held in a field so the periodic timer stays referenced for the life of the app.
    /// </summary>
    System.Threading.Timer
     usageTimer;
    readonly AgentServiceClient
     agentServiceClient = AgentServiceClient.Instance;

    public App () {
    }

    /// <summary>
    /// Joins name and version with a separator, so a different version of the assembly produces a
    /// different key.
    /// </summary>
    static readonly string instanceKey = System.Reflection.Assembly.GetCallingAssembly().GetName().Name + StringLookup.az(-253694701) + System.Reflection.Assembly.GetCallingAssembly().GetName().Version;

    protected override void OnStartup (System.Windows.StartupEventArgs e) {
        try {
            Operation.Formatter = new OperationMessageFormatter();
            // The lambda defers reading log, which is still null here and is assigned later in
            // InitializeServices.
            workingOperation = new AppWorkingOperation(() => log);
            base.OnStartup(e);
            // Only the first instance runs initialization; a later one shuts itself down in the
            // else branch.
            if (SingleInstance<App>.InitializeAsFirstInstance(instanceKey)) {
                // A first instance started with the shutdown argument requests shutdown right
                // away.
                if (HasShutdownArgument(e.Args)) {
                    Current.Shutdown();
                }
                Design.Mode = false;
                System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
                Current.Exit += OnApplicationExit;
                Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
                // This handler unsubscribes itself, so the agent client is initialized on the
                // first activation only.
                Activated += OnFirstActivated;
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                try {
                    InitializeServices();
                    workingOperation.Publish();
                    LoadResourceDictionaries();
                    System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();
                    new AppStartupContext(e.Args, agentServiceClient);
                    log.Debug(StringLookup.az(-253695578));
                    // First fires after 30 minutes and then every 30 minutes, on a thread-pool
                    // thread, logging the process's current and maximum CPU usage.
                    usageTimer = new System.Threading.Timer(state => log.Debug(StringLookup.az(-253695891) + ProcessorUsage.CpuUsageForCurrentProcess + StringLookup.az(-253695931) + ProcessorUsage.MaximumCpuUsageForCurrentProcess), null, System.TimeSpan
.FromMinutes(30), System.TimeSpan
.FromMinutes(30));
                }
                catch (ApplicationShutdownException
 shutdownException) {
                    // A shutdown exception during initialization is logged and ends the app
                    // without rethrowing, while any other exception below is logged and rethrown.
                    log.Error(shutdownException, StringLookup.az(-253695593));
                    Current.Shutdown();
                }
                catch (System.Exception
 exception) {
                    log.Error(exception, StringLookup.az(-253695512));
                    throw;
                }
            }
            else {
                Shutdown();
            }
        }
    finally {
            // Runs on every path, including the second-instance and failure paths, so the waiting
            // loop in HandleSecondInstance can proceed.
            startupCompleted = true;
        }
    }

    /// <summary>
    /// Merges 23 dictionaries in a fixed order; for a key defined in more than one, WPF resolves to
    /// the dictionary added last, so reordering can change which resource wins.
    /// </summary>
    void LoadResourceDictionaries () {
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695529))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695640))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695303))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695280))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695382))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695102))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695024))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253695131))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696834))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696814))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696922))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696587))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696564))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696664))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696379))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696478))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696394))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696113))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696210))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253696182))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253697819))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253697991))}
);
        Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() {
Source = new System.Uri(StringLookup.az(-253697961))}
);
    }
    /// <summary>
    /// Disposes the working operation, releases the single-instance registration and then disposes
    /// the shared context.
    /// </summary>
    void OnApplicationExit (object sender, System.Windows.ExitEventArgs e) {
        workingOperation.Dispose();
        SingleInstance<App>.Cleanup();
        Context.I.Dispose();
    }

    void OnFirstActivated (object sender, System.EventArgs e) {
        Activated -= OnFirstActivated;
        agentServiceClient.Init();
    }

    /// <summary>
    /// The shared context is initialized first, then the logger, and only then is log fetched from
    /// the context's log manager; the culture is applied to the calling thread, which during
    /// OnStartup is the UI thread.
    /// </summary>
    void InitializeServices () {
        SOSUISharedContextInitializer.Initialize();
        Bootstraper.SetupLogger(null, null);
        log = Context.I.LogManager.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        workingOperation.Publish();
        Bootstraper.SetupDatabase(null);
        Bootstraper.SetupWeb(null, null, false);
        var
 culture = LocalizationManager.GetApplicationCulture();
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// A connectivity problem is marked handled so the app keeps running; anything else is logged
    /// and shown, but Handled stays false so the exception is not swallowed.
    /// </summary>
    static void OnDispatcherUnhandledException (object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        log.Debug(StringLookup.az(-253697547));
        if (HandleConnectivityException(e.Exception)) {
            e.Handled = true;
        }
		else {
            // Endpoint-not-found reaches here only when the internet service is up, and is logged
            // as an error instead of fatal.
            if (e.Exception is System.ServiceModel.EndpointNotFoundException) {
                log.Error(e.Exception);
            }
            else {
                log.Fatal(e.Exception, StringLookup.az(-253697587));
            }
            ShowExceptionDialog(e.Exception);
        }
    }

    /// <summary>
    /// Runs for exceptions no handler caught on any thread; it cannot prevent termination, so the
    /// dialog appears only when the runtime is terminating.
    /// </summary>
    static void OnDomainUnhandledException (object sender, System.UnhandledExceptionEventArgs e) {
        log.Debug(StringLookup.az(-253697787));
        if (HandleConnectivityException(e.ExceptionObject as System.Exception)) {
            return;
        }
        var exception = (System.Exception)e.ExceptionObject;
        if (exception is System.ServiceModel.EndpointNotFoundException) {
            log.Error(exception);
        }
        else {
            log.Fatal(exception, StringLookup.az(-253697696));
        }
        // A non-terminating report is only logged.
        if (!e.IsTerminating) {
            return;
        }
        ShowExceptionDialog(exception);
    }

    /// <summary>
    /// Returns true only for one of four network-related exception types while the internet service
    /// reports down, after telling the user to check the connection; null or any other exception
    /// gives false.
    /// </summary>
    static bool HandleConnectivityException (System.Exception
 exception) {
        if (exception is System.Net.WebException
 || exception is System.Net.Sockets.SocketException
 || exception is System.ServiceModel.EndpointNotFoundException
 || exception is System.TimeoutException
) {
            if (!SOS.Client.Core.AppServices.InternetService.IsUp) {
                SOSOnlineBackup.Client.Library.UI.SOSMessageBox.Show(null, SOSOnlineBackup.Common.Resources.CheckInternetConnection, SOSOnlineBackup.Client.Library.UI.SOSMessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows the error form modally and disposes it once closed.
    /// </summary>
    static void ShowExceptionDialog (System.Exception
 exception) {
        var
 dialog = new SOSOnlineBackup.Client.Library.UI.FrmException(exception) {
ShowInTaskbar = true}
;
        using (dialog) {
            dialog.ShowDialog();
        }
    }

    static bool HasShutdownArgument (System.Collections.Generic.IEnumerable<string
>  args) {
        // ToLower makes the suffix match case-insensitive, so an argument ending with the suffix
        // in upper case still counts.
        return args.Any(arg => arg.ToLower().EndsWith(StringLookup.az(-253695913)));
    }

    /// <summary>
    /// A shutdown request starts a background task that checks startupCompleted every 100 ms and
    /// then runs Shutdown through the dispatcher; otherwise the main window is restored and
    /// activated or, with none, the window manager's last window is focused. The arguments are
    /// reported as handled in every case.
    /// </summary>
    public bool HandleSecondInstance (System.Collections.Generic.IList<string
>  parameters) {
        if (HasShutdownArgument(parameters)) {
            System.Threading.Tasks.Task.Factory.StartNew(() => {
                while (!startupCompleted) {
                    System.Threading.Tasks.Task.Delay(100).Wait();
                }
                // Shutdown must run on the dispatcher thread, so the task invokes it there instead
                // of calling it directly.
                Current.Dispatcher.Invoke(() => Current.Shutdown());
            }
);
        }
		else {
            var
 mainWindow = Current.MainWindow;
            if (mainWindow == null) {
                IWindow
                 lastWindow;
                if (Context.I.WindowManager.GetLastWindow(out lastWindow)) {
                    lastWindow.SetFocus();
                }
            }
            else {
                mainWindow.WindowState = WindowState.Normal;
                mainWindow.Activate();
            }
        }
        return true;
    }
}
}
