/*
 * Drives SetupWizardHost through sign-in, its wizard views and its service-mode wizard against the
 * accounts that Services writes: anna signs in plainly, ben needs the second-factor code 123456,
 * and max is UltraSafeMax with a passphrase. Each test starts with Services.Start, so no account
 * is set. The helpers build a host from switch ids, sign in through a LoginViewModel on the host's
 * context, show a view as a Form and search a form's controls for a button or a text box.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PresentationLibW.ViewModel;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Repositories;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;
using Xunit;

namespace SStorage.Tests
{
    public class SetupWizardHostTests
    {
        public SetupWizardHostTests()
        {
            Services.Start();
        }

        private static SetupWizardHost Host(params string[] switches)
        {
            // The ids go through StringLookup, so the switch texts match those that
            // SStorageArgsTests uses.
            return new SetupWizardHost(BuildLoader.Build, new SStorageArgs(switches.Select(id => StringLookup.az(int.Parse(id))).ToArray()));
        }

        private static SignInViewModel SignIn(SetupWizardHost host, string login, string password, string mfaCode = null)
        {
            // The assertions right after Execute rely on it having finished the sign-in by the
            // time it returns.
            var viewModel = new LoginViewModel(host.GetWizardContext()).SignInViewModel;
            viewModel.Username = login;
            viewModel.Password = password;
            viewModel.MfaCode = mfaCode;
            viewModel.SignIn.Execute();
            return viewModel;
        }

        private static Form Show(IWizardView view)
        {
            var form = (Form)view;
            form.Show();
            return form;
        }

        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            // Looks at the direct children first, then searches each child in turn, and returns
            // null when nothing matches.
            return parent.Controls.OfType<T>().FirstOrDefault(match) ?? parent.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        [Fact]
        public void SigningInSetsTheAccount_StoresIt_AndDisposesAnEarlierWizardOutsideServiceMode()
        {
            var host = Host();
            IWizardView view;
            Assert.True(host.BuildWizardView(StartupModes.FullSetup, out view));

            var viewModel = SignIn(host, "anna", "secret");

            Assert.Null(viewModel.Error);
            Assert.Equal("anna", Global.Account.Login);
            Assert.Same(Global.Account, host.GetWizardContext().Account);
            // The host was built without the service-mode switch, so the earlier FullSetup view is
            // disposed when the sign-in succeeds.
            Assert.True(((Form)view).IsDisposed);
            Assert.Equal("secret", Global.AccountRepository.Load("anna").Password);
            Assert.Equal("anna", Config.Instance.LastLogin);
        }

        [Fact]
        public void AWrongPasswordOrAMissingSecondFactorLeavesTheAccountUnset()
        {
            var host = Host();
            host.CreateWizardContext();

            Assert.NotNull(SignIn(host, "anna", "wrong").Error);
            Assert.Null(Global.Account);

            // Without the code, ben's sign-in asks for a second factor and still sets no account.
            var viewModel = SignIn(host, "ben", "secret");
            Assert.True(viewModel.MfaRequired);
            Assert.Null(Global.Account);

            SignIn(host, "ben", "secret", "123456");
            Assert.Equal("ben", Global.Account.Login);
        }

        [Fact]
        public void EachStartupWizardHasAView_NoneThrows()
        {
            var host = Host();
            foreach (var mode in new[] { StartupModes.EasySetup, StartupModes.FullSetup, StartupModes.PassPhrase })
            {
                IWizardView view;
                Assert.True(host.BuildWizardView(mode, out view));
                // If the button is missing, Find returns null and reading Text fails the test, so
                // this asserts that each view has a Finish button.
                Assert.Equal(Resources.Wizard_FinishButton_Text, Find<Button>((Form)view, b => b.Text == Resources.Wizard_FinishButton_Text).Text);
            }
            IWizardView none;
            Assert.Throws<ArgumentOutOfRangeException>(() => host.BuildWizardView(StartupModes.None, out none));
        }

        [Fact]
        public void TheContextTakesTheAdminSwitchAndTheGlobalAccount()
        {
            // Set before the context is created, so the context takes this account.
            Global.Account = new Account { Login = "anna" };
            var host = Host("-253694488");
            host.CreateWizardContext();
            Assert.True(host.GetWizardContext().IsAdmin);
            Assert.Same(Global.Account, host.GetWizardContext().Account);

            host = Host();
            host.CreateWizardContext();
            Assert.False(host.GetWizardContext().IsAdmin);
        }

        [Fact]
        public void TheServiceModeWizardShowsOnce_AndItsCloseReachesOnlyTheCurrentHandlers()
        {
            // Without the service-mode switch there is no wizard to show.
            Assert.False(Host().TryShowWizard());

            var host = Host("-253694882");
            host.CreateWizardContext();
            SignIn(host, "anna", "secret");
            Account changed = null;
            var removed = false;
            EventHandler<SetupWizardHost.WizardFinishedEventArgs> removedHandler = (sender, e) => removed = true;
            host.AddAccountChangedHandler((sender, e) => changed = e.GetAccount());
            host.AddAccountChangedHandler(removedHandler);
            // A handler that was added and then removed must not hear the close.
            host.RemoveAccountChangedHandler(removedHandler);

            Assert.True(host.TryShowWizard());
            Assert.False(host.ShouldShowWizard());
            // The wizard is taken to be the most recently opened form.
            var form = Application.OpenForms.Cast<Form>().Last();
            Assert.True(form.Visible);
            // Closing the wizard is what runs the account-changed handlers checked below.
            form.Close();

            Assert.Same(host.GetWizardContext().Account, changed);
            Assert.False(removed);
        }

        [Fact]
        public void FinishingEasySetupSavesTheBackupSet_AndThePassPhraseIsVerifiedAndKept()
        {
            var host = Host();
            host.CreateWizardContext();
            // max's entry has easyBackup set and the passphrase "phrase".
            SignIn(host, "max", "secret");
            IWizardView view;
            host.BuildWizardView(StartupModes.EasySetup, out view);
            bool? completed = null;
            view.Completed += finished => completed = finished;
            Find<Button>(Show(view), b => b.Text == Resources.Wizard_FinishButton_Text).PerformClick();

            Assert.True(completed);
            Assert.True(new BackupsetRepository().HasBackupset("max", BackupOption.Standard));
            Assert.Equal(EasyBackupState.Configured, Global.AccountRepository.Load("max").EasyBackupState);

            host.BuildWizardView(StartupModes.PassPhrase, out view);
            var form = Show(view);
            // The first text box found gets the passphrase, which matches the one in max's account
            // entry.
            Find<TextBox>(form, t => true).Text = "phrase";
            Find<Button>(form, b => b.Text == Resources.Wizard_FinishButton_Text).PerformClick();
            // After Finish the account stores the passphrase in encrypted form.
            Assert.NotNull(Global.AccountRepository.Load("max").PassPhraseEncrypted);
        }
    }
}
