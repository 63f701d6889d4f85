/*
 * Starts the desktop backup client and decides which window the user sees next. The constructor
 * registers itself as Global.Context, parses the arguments, may switch environment, and runs
 * one-time setup: the authorization check, the scheduler task and the installation id. It then
 * either logs in automatically or opens the login window. Every top-level window or form goes
 * through a Show overload that hooks OnHomePageClosed, and that handler reads the closed view's
 * flags to open the next view or shut down. FrmWizardHomePage, _loggedOut and the wizard context
 * held by _setupWizardHost are the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using PresentationLibW.View;
using PresentationLibW.ViewModel;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Exceptions;
using SOS.Client.Core.Helpers;
using SOS.Client.Core.Secure;
using SOS.Contracts.Infiniscale.DataContracts.Mfa;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOS.Integration.Scheduler2;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.AppServices;
using SOSOnlineBackup.Client.Library.MVP;
using SOSOnlineBackup.Client.Library.MVP.Core;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Tools;
using SOSOnlineBackup.Client.Library.UI;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Exceptions;
using SOSOnlineBackup.Common.Rebrand;
using SOSOnlineBackup.SAgent.Contracts;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.Exceptions;
using SOSOnlineBackup.Client.Library.Repositories;
using SStorage;
using Bootstraper = SOSOnlineBackup.Client.Library.Bootstraper;

/// <summary>
/// Serves as the WinForms message-loop context. ExitThread ends that loop when startup cannot
/// continue, and the public methods can be reached through Global.Context.
/// </summary>
internal sealed class AppStartupContext : ApplicationContext, IContext
{
    /// <summary>
    /// Set by Show(Window), by ShowConfigured and by the Recreate path. ShowStartupWizard,
    /// ShowOptions and OpenSetupWizard dereference it without a null check, so a home page must
    /// already have been built.
    /// </summary>
    public IFrmWizardHomePage FrmWizardHomePage { get; private set; }

    private readonly AutoStartRegistry _autoStartRegistry = new AutoStartRegistry();
    /// <summary>
    /// Copied from IsLogout each time a wizard home page closes. It is read only when a later login
    /// window is closed without logging in.
    /// </summary>
    private bool _loggedOut;
    private readonly SStorageArgs _args;
    private readonly IEventBus _eventBus = new EventBus();

    public IEventBus EventBus
    {
        get { return _eventBus; }
    }

    private readonly SOSOnlineBackup.Client.Library.Core.Build _build;
    private readonly IAgentServiceClient _agentServiceClient;
    private readonly SetupWizardHost _setupWizardHost;

    /// <summary>
    /// The steps run in a fixed order: the context becomes global first, then arguments and build
    /// are loaded, then setup, and login comes last. SetupApplication and TryAutoLogin can throw
    /// ApplicationShutdownException out of this constructor after calling ExitThread.
    /// </summary>
    public AppStartupContext(string[] args, IAgentServiceClient agentServiceClient)
    {
        Global.Context = this;
        // Forces software rendering for all WPF content in the process.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

        _args = new SStorageArgs(args);

        _build = BuildLoader.Build;
        _setupWizardHost = new SetupWizardHost(_build, _args);

        _setupWizardHost.AddAccountChangedHandler(
            (o, e) =>
            { 
                // When the wizard reports an account change, the home page is shown for it. The
                // result tells the wizard whether that happened; a null account gives false.
                e.SetFinished(ShowConfigured(e.GetAccount()));
            });

        SOS.SharedEverywhere.ResourceOverrider.OverrideResourceManagers();
        _agentServiceClient = agentServiceClient;

        // A session id on the command line is passed as the target of an environment switch. This
        // happens before SetupApplication, so setup runs against the switched environment.
        if (!string.IsNullOrEmpty(_args.GetSessionId()))
        {
            SwitchEnvironment(_args.GetSessionId());
        }
        SetupApplication();
        Login();
    }

    private void Login()
    {
        // && binds tighter than ||. Command-line credentials therefore always force a login
        // attempt, while the AutoLogin setting counts only outside silent mode. Example: no
        // credentials, AutoLogin true and silent mode give false, so the login window opens.
        var needToLogin = _args.HasCredentials() || Config.Instance.AutoLogin && !Global.IsSilentMode;
        // In service mode without a reason to log in, the login window opens, which is the same
        // result as the final else branch.
        if (_args.IsServiceMode() && !needToLogin)
        {
            Show(GetLoginWindow());
            return;
        }

        if (needToLogin)
        {
            TryAutoLogin();
        }
        else
        {
            Show(GetLoginWindow());
        }
    }

    /// <summary>
    /// Takes credentials from the command line first. Otherwise it uses the last login name and the
    /// password stored in the account repository. A missing password falls back to the login
    /// window; a failed authentication is handled in the catch block.
    /// </summary>
    private void TryAutoLogin()
    {
        string username = null;
        string password = null;
        Account account = null;

        try
        {
            if (_args.HasCredentials())
            {
                username = _args.GetUsername();
                password = _args.GetPassword();
            }
            else
            {
                username = Config.Instance.LastLogin;
                if (!string.IsNullOrEmpty(username))
                {
                    var tmpAcc = Global.AccountRepository.Load(username);
                    // A last-login name with no stored account gives a null password, so the login
                    // window is shown.
                    password = tmpAcc == null ? null : tmpAcc.Password;
                }
            }

            if (string.IsNullOrEmpty(password))
            {
                Show(GetLoginWindow());
                return;
            }

            var authService = new AuthService();
            account = authService.Auth(new Credentials { Login = username, Password = password }, null, null);
        }
        catch (Exception e)
        {
            // This MFA branch applies only when the credentials came from the saved configuration.
            // The login window opens, and once it is built its view model is filled with the same
            // username and password. SignIn is then executed so authentication runs again inside
            // the UI.
            var mfaException = e as MfaAuthException;
            if (!_args.HasCredentials()
                && mfaException != null
                && mfaException.AuthState == MfaAuthStateEnum.Failed)
            {
                Show(GetLoginWindow(), view =>
                {
                    if (!string.IsNullOrEmpty(username)
                        && !string.IsNullOrEmpty(password)
                        && _setupWizardHost.GetWizardContext() != null
                        && view.DataContext is LoginViewModel)
                    {
                        var viewModel = (LoginViewModel)view.DataContext;
                        if (viewModel.SignInViewModel != null)
                        {
                            viewModel.SignInViewModel.Username = username;
                            viewModel.SignInViewModel.Password = password;
                            viewModel.SignInViewModel.SignIn.Execute();
                        }
                    }
                });

                return;
            }

            string message;
            // A WCF endpoint that cannot be reached is reported with the generic communication
            // message. Any other exception shows its own message.
            if (e is System.ServiceModel.EndpointNotFoundException)
            {
                message = Resources.CommunicationErrorMessage;
            }
            else
            {
                message = e.Message;
            }

            SysLog.Error(e, "Exception at TryAutoLogin");

            System.Windows.Forms.MessageBox.Show(message, ApplicationSettings.ApplicationCaptionBranded, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // With command-line credentials no login window follows the error. Execution falls
            // through with account still null, so ShowConfigured returns false and startup ends
            // through ExitThread and ApplicationShutdownException.
            if (!_args.HasCredentials())
            {
                Show(GetLoginWindow());
                return;
            }
        }

        // Reached after successful authentication, or after a failure with command-line
        // credentials. A null account ends the application here.
        if (!ShowConfigured(account))
        {
            ExitThread();
            throw new ApplicationShutdownException();
        }
    }

    private void SwitchEnvironment(string url)
    {
        // The web bootstrap is set up again only when ChangeEnvironment reports success.
        if (EnvironmentChanger.ChangeEnvironment(url, true))
        {
            Bootstraper.SetupWeb();
        }
    }

    private void SetupApplication()
    {
        SysLog.Debug("SetupApplication.Init.");

        // When the Windows session ends, the wizard context is released.
        System.Windows.Application.Current.SessionEnding +=
            (sender, e) =>
            {
                if (_setupWizardHost != null)
                {
                    _setupWizardHost.ReleaseWizardContext();
                }
            };

        if (_args.IsDelayed())
        {
            // This blocks the constructing thread before any window exists.
            System.Threading.Thread.Sleep(300000); // wait 5 minutes
        }

        // needed when running as a standard user
        Environment.CurrentDirectory = ApplicationSettings.ApplicationFolder;
        // Stores the synchronization context of the constructing thread in Global.
        Global.MainSynchronizationContext = SynchronizationContext.Current;
        InternetService.Init(new SOSOnlineBackup.Client.Library.Tools.Internet.SystemInternetConnection());

        // A restart launch disables the backup tab.
        ApplicationSettings.BackupTabDisabled = _args.IsRestart();

        // apply proxy settings
        InternetSettings.Instance.ApplyProxy();

        // An unauthorized system stops startup before any window is created. The exception
        // propagates out of the constructor.
        if (!_build.AuthorizedToRun)
        {
            SysLog.Warn("SetupApplication. Running on this system not authorized.");
            SysLog.Info("SetupApplication. If the current user is already registered in the UserAccounts table. Start the application with the '/accountsetup' switch");
            ExitThread();
            throw new ApplicationShutdownException();
        }

        // Make sure the backup schedule has be setup for update notifications
        SetupSchedulerTaskForNotificationCheck();

        // Backup Agent need to use this id to distinguish individual users on a single backup server
        if (Config.Instance.InstallationId == Guid.Empty)
        {
            // The id is generated and saved once. Later starts see a non-empty Guid and keep it.
            Config.Instance.InstallationId = Guid.NewGuid();
            Config.Instance.Save();
        }

        // Gets the product id if still not obtained
        if (_args.IsServiceMode())
        {
            // Started without awaiting the result, so startup does not wait for activation.
            ProductTools.AddProductActivationAsync(null);
        }

        if (_args.IsHidden())
        {
            // The hidden switch triggers the test logging routine.
            EnableTestLogging();
        }

        if (!BuildSettings.ShowLogInAutomatically)
        {
            // Cleared in memory only, without Save. Because Login runs after this method,
            // needToLogin then depends on command-line credentials alone.
            Config.Instance.AutoLogin = false;
        }

        SysLog.Debug("SetupApplication. Complete");
    }

    /// <summary>
    /// Starts a new thread that writes one entry at each level to the named test log. It then
    /// throws an ApplicationException on that thread, and this method does not catch it.
    /// </summary>
    private void EnableTestLogging()
    {
        SysLog.Debug("TestLogging");

        ILog log = Context.I.LogManager.GetLog("SOSTestError");
        var t = new Thread((_) =>
        {
            log.Debug("DEBUG {0}.", DateTime.Now);
            log.Error("ERROR {0}.", DateTime.Now);
            log.Warn("WARN {0}.", DateTime.Now);
            log.Fatal("FATAL {0}.", DateTime.Now);
            log.Info("INFO {0}.", DateTime.Now);
            throw new ApplicationException(string.Format("Test Error at, {0}.", DateTime.Now));
        });
        t.Start();

        SysLog.Debug("TestLogging. Complete");
    }

    /// <summary>
    /// Records the window as the wizard home page when it implements that interface. The close
    /// handler is hooked before initialize runs, and initialize runs before the window becomes
    /// visible.
    /// </summary>
    private void Show(Window window, Action<Window> initialize = null)
    {
        if(window is IFrmWizardHomePage)
            FrmWizardHomePage = (IFrmWizardHomePage)window;

        window.Closed += OnHomePageClosed;
        if (initialize != null)
        {
            initialize(window);
        }
        window.Show();
    }

    /// <summary>
    /// Forms do not update FrmWizardHomePage; only their close is routed to OnHomePageClosed.
    /// </summary>
    private void Show(System.Windows.Forms.Form frm)
    {
        frm.Closed += OnHomePageClosed;
        frm.Show();
    }

    /// <summary>
    /// Unsubscribes first so the same view is never handled twice. Then it tries the classic view,
    /// then the wizard home page, then the login window. A view that is none of these, or a handler
    /// that returns false, reaches the cancel branch and shuts the application down. Example: a
    /// wizard home page closed with no flag set ends the application.
    /// </summary>
    private void OnHomePageClosed(object sender, EventArgs e)
    {
        var frm = sender as System.Windows.Forms.Form;
        if (frm != null)
        {
            frm.Closed -= OnHomePageClosed;
        }
        var window = sender as System.Windows.Window;
        if (window != null)
        {
            window.Closed -= OnHomePageClosed;
        }

        //wizard completed or canceled click
        FrmClassicView classicView = sender as FrmClassicView;
        IFrmWizardHomePage wizardHomePage = sender as IFrmWizardHomePage;
        if (classicView != null && OnClassicHomePageClosed(classicView))
        {
            return;
        }

        if (wizardHomePage != null && OnWizardHomePageClosed(wizardHomePage))
        {
            return;
        }

        var login = sender as Login;
        //Closed from log in page
        if (login != null && login.LoggedIn)
        {
            // After a successful login, an account without easy backup first tries the setup
            // wizard. If TryShowWizard returns true, no home page is shown here.
            if (!_setupWizardHost.GetWizardContext().Account.IsEasyBackupAvailable)
            {
                if (_setupWizardHost.TryShowWizard())
                {
                    return;
                }
            }
            
            ShowConfigured(_setupWizardHost.GetWizardContext().Account);
        }
        else // Cancel
        {
            // _loggedOut comes from the last wizard home page close. Cancelling the login that
            // follows a logout also turns off auto-login.
            if (_loggedOut)
            {
                Config.Instance.AutoLogin = false;
                Config.Instance.Save();
            }
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// The flags are checked in priority order: GoToClassicView, then IsLogout, then Recreate.
    /// _loggedOut is assigned before the checks, so any non-logout close resets it to false.
    /// </summary>
    private bool OnWizardHomePageClosed(IFrmWizardHomePage frm)
    {
        _loggedOut = frm.IsLogout;
        if (frm.GoToClassicView)
        {
            Show(GetClassicFramework());
            return true;
        }
        else if (frm.IsLogout)
        {
            OnLogOut();
            return true;
        }
        else if (frm.Recreate)
        {
            // Builds a fresh home page, for example after ShowOptions sets Recreate and closes the
            // old one after a language change.
            FrmWizardHomePage = GetWpfFramework();
            Show((Window)FrmWizardHomePage);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the global account and the rebranding. The new login window then creates a new wizard
    /// context.
    /// </summary>
    private void OnLogOut()
    {
        // log off
        Global.Account = null;
        ApplicationSettings.SetRebranding(null);
        Show(GetLoginWindow());
    }

    /// <summary>
    /// A null account returns false and shows nothing. Otherwise it removes the autostart registry
    /// entry, builds the WPF or classic home page according to Config.ShowWizard, and shows it.
    /// </summary>
    private bool ShowConfigured(Account account)
    {
        if (account == null)
        {
            return false;
        }

        _autoStartRegistry.Remove();

        object homePage;
        if (Config.Instance.ShowWizard)
        {
            homePage = GetWpfFramework();
        }
        else
        {
            homePage = GetClassicFramework();
        }

        var form = homePage as System.Windows.Forms.Form;
        if (form != null)
        {
            Show(form);
        }
        else
        {
            var window = homePage as Window;
            // Assigned before the window is shown so that the startup wizard callbacks below can
            // reach the home page. The cast assumes every non-Form result implements
            // IFrmWizardHomePage.
            FrmWizardHomePage = (IFrmWizardHomePage)homePage;

            if (account.IsEasyBackupAvailable)
            {
                // Easy-backup accounts follow one of three paths. On a first launch with easy
                // backup not configured, the welcome page opens and the PMU check runs from its
                // callback. An UltraSafeMax account without a passphrase gets the passphrase
                // wizard first. All other easy-backup accounts get neither step, while accounts
                // without easy backup get the PMU and security checks at once.
                if (account.IsFirstAppLaunch && account.EasyBackupState == EasyBackupState.NotConfigured)
                {
                    FrmWizardHomePage.GoToWelcomePage(mode => EnsurePmuBackupSet(account));
                }
                else if (account.SecurityType == SecurityType.UltraSafeMax && StringExtensions.IsNullOrEmpty(account.PassPhraseEncrypted))
                {
                    Global.Context.ShowStartupWizard(StartupModes.PassPhrase, passphraseSet =>
                    {
                        FrmWizardHomePage.GoToHomePage();
                        EnsurePmuBackupSet(account);
                    });
                }
            }
            else
            {
                EnsurePmuBackupSet(account);
                CheckAccountSecurity();
            }

            if (window != null)
            {
                Show(window);
            }
        }

        // Clears the command line once a home page has been shown. A later GetWpfFramework call,
        // such as after a Recreate, therefore passes an empty LocalBackupFile.
        _args.SetCommandLine(string.Empty);
        return true;
    }

    /// <summary>
    /// Only relevant for PMU builds. A missing PMU backup set shows a warning and requests
    /// shutdown; the PMU setup form is then not created.
    /// </summary>
    public void EnsurePmuBackupSet(Account account)
    {
        if (!BuildSettings.IsPmu)
        {
            return;
        }

        // Looks up a PMU-type backup set by the account's login.
        if (!new BackupsetRepository().HasBackupset(account.Login, BackupOption.Pmu))
        {
            SOSMessageBox.Show(null, StringLookup.az(-253694193), SOSMessageBoxButtons.OK, MessageBoxIcon.Warning);
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // The setup form is shown through Show(Form), so its close also goes through
        // OnHomePageClosed.
        Show(new FrmPmuSetup { Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon });
    }

    /// <summary>
    /// Logout is checked first. RunWizards opens the WPF home page, which can be a Form or a
    /// Window; the method returns true even if it is neither and nothing is shown.
    /// </summary>
    private bool OnClassicHomePageClosed(FrmClassicView frm)
    {
        if (frm.IsLogout)
        {
            OnLogOut();
            return true;
        }

        if (frm.RunWizards)
        {
            var homePage = GetWpfFramework();
            var form = homePage as System.Windows.Forms.Form;
            if (form != null)
            {
                Show(form);
            }
            else
            {
                var window = homePage as Window;
                if (window != null)
                {
                    Show(window);
                }
            }
            return true;
        }
        return false;
    }

    #region // Views

    private Window GetLoginWindow()
    {
        // Each call creates a new wizard context. The login view model and the later
        // GetWizardContext calls in OnHomePageClosed all use this instance.
        _setupWizardHost.CreateWizardContext();
        return new Login
        {
            Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon,
            DataContext = new LoginViewModel(_setupWizardHost.GetWizardContext())
        };
    }

    private System.Windows.Forms.Form GetClassicFramework()
    {
        // Rebrandable builds use the branded caption. Other builds take the caption from the build
        // for the current account.
        string formTitle = BuildLoader.Build.IsRebrandable ? ApplicationSettings.ApplicationCaptionBranded : BuildLoader.Build.WizardHomeAppCaption(Global.Account);

        return new FrmClassicView(Global.Account)
        {
            Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon,
            Text = formTitle
        };
    }

    /// <summary>
    /// Needs Global.Account to be set. It starts a helper executable from the application folder
    /// and only logs a failure to do so. The title is the build caption, a separator, the login and
    /// an optional environment suffix; a null suffix concatenates as empty.
    /// </summary>
    private IFrmWizardHomePage GetWpfFramework()
    {
        try
        {
            // Disposing the Process object releases its handle but leaves the started process
            // running.
            using (var process = new Process())
            {
                process.StartInfo.FileName = Path.Combine(ApplicationSettings.ApplicationFolder, StringLookup.az(-253695819));
                process.Start();
                SysLog.Info(StringLookup.az(-253695858), process.StartInfo.FileName);
            }
        }
        catch (Exception e)
        {
            SysLog.Error(e);
        }

        string environmentSuffix = StringExtensions.IsNullOrEmpty(ApplicationSettings.EnvironmentName)
            ? null
            : StringExtensions.F(StringLookup.az(-253695802), ApplicationSettings.EnvironmentName);
        string appformTitle = _build.WizardHomeAppCaption(Global.Account) + StringLookup.az(-253695752) + Global.Account.Login + environmentSuffix;
        var form = _build.GetHomePage(_agentServiceClient);
        form.LocalBackupFile = _args.GetCommandLine();
        form.Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon;
        form.Text = appformTitle;
        // The skip-update switch sets ForceShowExchange on the home page.
        form.ForceShowExchange = _args.IsSkipUpdate();
        return form;
    }

    #endregion // Views

    /// <summary>
    /// Create the task to check for updateNotifications on a schedule.
    /// </summary>
    private void SetupSchedulerTaskForNotificationCheck()
    {
        try
        {
            // The scheduler is disposed after use. Any failure is logged, and startup continues
            // without the task.
            using (var scheduler = new Scheduler())
            {
                // Always re-write this task every time we start up the app
                scheduler.CreateTaskForUpdateNotifier(StringLookup.az(-253695789));
            }
        }
        catch (Exception e)
        {
            SysLog.Error(e, "Unable to create scheduler task for updateNotifier.");
        }
    }

    /// <summary>
    /// If no wizard view is built, backHome is called with true straight away. Otherwise backHome
    /// receives true only when the wizard's completion value equals true.
    /// </summary>
    public void ShowStartupWizard(StartupModes wizardMode, Action<bool> backHome = null)
    {
        IWizardView startupWizard;
        if (_setupWizardHost.BuildWizardView(wizardMode, out startupWizard))
        {
            if (ApplicationSettings.IntegrateWinFormsToHomePage)
            {
                if (backHome != null)
                {
                    startupWizard.Completed += (b) => backHome(b == true);
                }
                // In integrated mode the wizard form is embedded in the current home page, and the
                // home page stays visible.
                FrmWizardHomePage.SetWindowsFormsContent((System.Windows.Forms.Form)startupWizard);
            }
            else
            {
                // In standalone mode the home page window is hidden and the wizard form is shown
                // modeless. On completion the home page returns to its main view and becomes
                // visible. The casts assume the home page is a WPF Window.
                startupWizard.Completed +=
                    (b) =>
                    {
                        FrmWizardHomePage.GoToHomePage();
                        ((Window)FrmWizardHomePage).Visibility = Visibility.Visible;
                        if (backHome != null)
                        {
                            backHome(b == true);
                        }
                    };

                ((Window)FrmWizardHomePage).Visibility = Visibility.Hidden;
                ((Form)startupWizard).Show();
            }
        }
        else
        {
            if(backHome != null)
                backHome(true);
        }
    }

    /// <summary>
    /// Reads Global.Account, not the account passed to ShowConfigured. UltraSafeMax accounts
    /// without a passphrase are asked for one. Other accounts are offered a type change only if not
    /// asked before, the build allows it, and easy backup is unavailable.
    /// </summary>
    private void CheckAccountSecurity()
    {
        Account account = Global.Account;
        if (account.SecurityType == SecurityType.UltraSafeMax)
        {
            if (string.IsNullOrEmpty(account.PassPhraseEncrypted))
            {
                PromptForPassPhrase(account);
            }
        }
        else if (!account.AlreadyAskedToChangeAccount
            && !BuildSettings.HideChangeAccountType
            && !account.IsEasyBackupAvailable)
        {
            PromptForAccountType(account);
        }
    }

    private void PromptForPassPhrase(Account account)
    {
        // Queued on the current synchronization context, so the dialog runs on the UI thread after
        // the current work finishes. Cancelling exits; a passphrase that fails verification shows
        // every message and asks again until one is saved.
        Task.Factory.StartNew(() =>
        {
            LocalizationManager.SetAppCultureToCurrentThread();
            while (string.IsNullOrEmpty(account.PassPhraseEncrypted))
            {
                using (var dialog = new FrmUltrasafeMaxPassPhrase())
                {
                    dialog.Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon;
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    string encryptedPassPhrase = ProtectString.Protect(dialog.PassPhrase);
                    try
                    {
                        account.VerifyPassphrase(encryptedPassPhrase);
                        account.PassPhraseEncrypted = encryptedPassPhrase;
                        Global.AccountRepository.Save(account);
                        return;
                    }
                    catch (Exception e)
                    {
                        SOSMessageBox.Show(null, ExceptionExtensions.AllMessages(e), SOSMessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void PromptForAccountType(Account account)
    {
        // The backed-up-files check runs on the thread pool, and the continuation runs on the UI
        // context. The dialog appears only when the check succeeded and found no backed-up files.
        Task.Factory.StartNew(() => account.BackupServer.HasBackedUpFiles((WebExecutor)CancellationToken.None))
            .ContinueWith(task =>
            {
                if (task.Exception != null || task.Result)
                {
                    return;
                }

                LocalizationManager.SetAppCultureToCurrentThread();
                using (var dialog = new FrmChangeAccountTypeDialog(account.SecurityType))
                {
                    dialog.Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon;
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    string passPhrase = dialog.PassPhrase;
                    try
                    {
                        account.ChangeAccountType(dialog.NewSecurityType, passPhrase);
                        Global.AccountRepository.Save(account);
                    }
                    catch (SOSException e)
                    {
                        // Known SOSException failures show their own message; any other exception
                        // shows a generic one.
                        SOSMessageBox.Show(null, e.Message, SOSMessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch
                    {
                        SOSMessageBox.Show(null, Resources.GenericHomePageView_PromptForAccountType_Account_type_changing_caused_an_error_, SOSMessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

        // Set at once, before the background check finishes and whatever the dialog result. It is
        // not saved in this method.
        account.AlreadyAskedToChangeAccount = true;
    }

    /// <summary>
    /// A language change sets Recreate and closes the home page. OnWizardHomePageClosed then builds
    /// a new one in the new language. The integrated branch does this when the embedded form
    /// closes, the modal branch right after ShowDialog returns.
    /// </summary>
    public void ShowOptions()
    {
        if (ApplicationSettings.IntegrateOptionsToHomePage)
        {
            var frmOptions = new FrmOptions(AgentServiceClient.Instance);

            frmOptions.Closed += (sender, e) =>
            {
                if (frmOptions.LanguageChanged)
                {
                    FrmWizardHomePage.Recreate = true;
                    FrmWizardHomePage.Close();
                }
            };
            Global.Context.FrmWizardHomePage.SetWindowsFormsContent(frmOptions);
        }
        else
        {
            var frmOptions = new FrmOptions(AgentServiceClient.Instance);
            frmOptions.Icon = SOSOnlineBackup.Common.ImageResource.ApplicationIcon;
            using (frmOptions)
            {
                frmOptions.ShowDialog();
                if (frmOptions.LanguageChanged)
                {
                    FrmWizardHomePage.Recreate = true;
                    FrmWizardHomePage.Close();
                }
            }
        }
    }

    /// <summary>
    /// Gets the wizard's presenter and view from the build. Embedded wizards dispose both when
    /// their form closes. Otherwise the home page is hidden, the wizard opens modally at the home
    /// page's top-left corner, and both are disposed in finally.
    /// </summary>
    public void OpenSetupWizard(Wizard wizard, bool integrateToHomePage)
    {
        IWizardPresenter wizardPresenter = _build.PresenterLoader.GetPresenter(wizard, RedrawSuspendMode.AllControls);
        Form wizardForm = (Form)wizardPresenter.GetView();

        if (integrateToHomePage && ApplicationSettings.IntegrateWinFormsToHomePage)
        {
            wizardForm.Closed += (sender, e) =>
            {
                wizardForm.Dispose();
                wizardPresenter.Dispose();
            };
            Global.Context.FrmWizardHomePage.SetWindowsFormsContent(wizardForm);
        }
        else
        {
            try
            {
                FrmWizardHomePage.Hide();
                wizardForm.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                wizardForm.Location = new System.Drawing.Point((int)FrmWizardHomePage.Left, (int)FrmWizardHomePage.Top); 
                wizardForm.ShowDialog();
                FrmWizardHomePage.Show();
            }
            finally
            {
                wizardForm.Dispose();
                wizardPresenter.Dispose();
            }
        }
    }
}
