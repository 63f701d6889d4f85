/*
 * Shows one page at a time in the Pages panel: the welcome page, the account summary, or a host
 * for a Windows Forms view. Callers switch pages with GoToWelcomePage, GoToHomePage and
 * SetWindowsFormsContent. The welcome page's setup buttons run the startup wizard; when it
 * finishes, the summary is refilled and shown, and the callback stored by GoToWelcomePage gets the
 * chosen mode. The classic-view and log-out buttons set a flag before closing, so whoever opened
 * the window can read afterwards why it closed.
 */
using System;
using System.Windows;
using SOS.SharedContext;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.SAgent.Contracts;

namespace PresentationLibW.View
{
    /// <summary>
    /// The home page: the welcome page, the account's page, or a Windows Forms view inside it.
    /// </summary>
    public partial class HomePage : Window, IFrmWizardHomePage, IWindow
    {
        /// <summary>
        /// Used only to read IsConnected when the summary is filled.
        /// </summary>
        private readonly IAgentServiceClient _agentServiceClient;
        /// <summary>
        /// Set by GoToWelcomePage; while it is null, a finished wizard only returns to the summary.
        /// </summary>
        private Action<StartupModes> _welcomeDone;

        public HomePage(IAgentServiceClient agentServiceClient)
        {
            InitializeComponent();
            _agentServiceClient = agentServiceClient;
            // The window is registered with the window manager when it loads and removed when it
            // closes, so the manager's last-window lookup can find it.
            WindowTracking.Track(this);
            // Filling on Loaded rather than here lets callers set LocalBackupFile and
            // ForceShowExchange after construction and still see them shown.
            Loaded += (sender, e) => FillHomePage();
        }

        public bool IsLogout { get; private set; }

        public bool GoToClassicView { get; private set; }

        public bool Recreate { get; set; }

        public string LocalBackupFile { get; set; }

        public bool ForceShowExchange { get; set; }

        System.Drawing.Icon IFrmWizardHomePage.Icon
        {
            // The WinForms icon is converted to a WPF image source before it is assigned.
            set { Icon = WindowTracking.ToImageSource(value); }
        }

        public string Text
        {
            get { return Title; }
            set { Title = value; }
        }

        public void SetFocus()
        {
            // Restores a minimized or maximized window to normal size before bringing it to the
            // foreground.
            WindowState = WindowState.Normal;
            Activate();
        }

        public void GoToWelcomePage(Action<StartupModes> done)
        {
            _welcomeDone = done;
            ShowPage(WelcomePage);
        }

        public void GoToHomePage()
        {
            FillHomePage();
            ShowPage(HomePanel);
        }

        /// <summary>
        /// The form stands in the page until it closes; then the home page is back.
        /// </summary>
        public void SetWindowsFormsContent(System.Windows.Forms.Form form)
        {
            // A Form must stop being top-level before the WindowsFormsHost can take it as a child;
            // without a border it fits into the page.
            form.TopLevel = false;
            form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            // When the form closes, the host is emptied and the summary is refilled and shown, so
            // closing the form ends the embedded view.
            form.Closed += (sender, e) =>
            {
                FormsHost.Child = null;
                GoToHomePage();
            };
            // The host is filled and made visible before Show, so the form first appears inside
            // the page.
            FormsHost.Child = form;
            ShowPage(FormsHost);
            form.Show();
        }

        private void FillHomePage()
        {
            AccountText.Text = "Signed in as " + Global.Account.Login;
            AgentText.Text = _agentServiceClient.IsConnected ? "Backup agent: connected" : "Backup agent: not connected";
            // An empty or null path gives null text, so the line shows nothing.
            LocalBackupFileText.Text = string.IsNullOrEmpty(LocalBackupFile) ? null : "Local backup file: " + LocalBackupFile;
            ExchangeSection.Visibility = ForceShowExchange ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowPage(UIElement page)
        {
            // Every child except the given page is collapsed; for example, ShowPage(FormsHost)
            // hides both WelcomePage and HomePanel.
            foreach (UIElement child in Pages.Children)
            {
                child.Visibility = child == page ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void StartWizard(StartupModes mode)
        {
            // The callback ignores the wizard's result: it always returns to the summary and then
            // reports the mode the wizard was started with.
            Global.Context.ShowStartupWizard(mode, finished =>
            {
                GoToHomePage();
                if (_welcomeDone != null)
                {
                    _welcomeDone(mode);
                }
            });
        }

        private void OnEasySetup(object sender, RoutedEventArgs e)
        {
            StartWizard(StartupModes.EasySetup);
        }

        private void OnFullSetup(object sender, RoutedEventArgs e)
        {
            StartWizard(StartupModes.FullSetup);
        }

        private void OnOptions(object sender, RoutedEventArgs e)
        {
            Global.Context.ShowOptions();
        }

        private void OnSetup(object sender, RoutedEventArgs e)
        {
            // The build's context gets the signed-in account before the setup wizard is built from
            // it.
            var context = BuildLoader.Build.Context;
            context.Account = Global.Account;
            Global.Context.OpenSetupWizard(BuildLoader.Build.WizardBuilder.BuildSetupWizard(context), true);
        }

        private void OnClassicView(object sender, RoutedEventArgs e)
        {
            // Set before Close, so it can already be read by the time Closed fires.
            GoToClassicView = true;
            Close();
        }

        private void OnLogOut(object sender, RoutedEventArgs e)
        {
            IsLogout = true;
            Close();
        }
    }
}
