/*
 * Ties the wizards together: Build gives the standard flavour's fixed flags, a wizard builder, a
 * presenter loader and the home page; WizardBuilder assembles Wizard objects from WizardStep
 * pages; PresenterLoader wraps a Wizard in FrmWizard, which runs the Apply actions on Finish. The
 * setup wizards save the chosen folders as the account's backup set, under the PMU option when
 * BuildSettings.IsPmu is set, and mark easy backup as configured; the passphrase wizard protects,
 * verifies and stores a passphrase. Each Apply reads context.Account only when it runs, so the
 * context must hold an account by the time Finish is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PresentationLibW.View;
using SOS.Client.Core.Secure;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.MVP;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Repositories;
using SOSOnlineBackup.Client.Library.UI;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Rebrand;
using SOSOnlineBackup.SAgent.Contracts;

namespace SOSOnlineBackup.Client.Library.Core
{
    /// <summary>
    /// The standard build flavour.
    /// </summary>
    public class Build
    {
        public bool CanDelay
        {
            get { return true; }
        }

        /// <summary>
        /// The standard build needs no partner authorization.
        /// </summary>
        public bool AuthorizedToRun
        {
            get { return true; }
        }

        public bool IsRebrandable
        {
            get { return false; }
        }

        /// <summary>
        /// A new context on each read.
        /// </summary>
        public OnlineBackupWizardContext Context
        {
            // Callers that subscribe to OnLogin or set Account must keep the instance they got,
            // and dispose it when done.
            get { return new OnlineBackupWizardContext(); }
        }

        /// <summary>
        /// Created once per Build and the same builder returned on every read.
        /// </summary>
        public WizardBuilder WizardBuilder { get; } = new WizardBuilder();

        public PresenterLoader PresenterLoader { get; } = new PresenterLoader();

        public string WizardHomeAppCaption(Account account)
        {
            // The same branded caption for any account; the account is not used.
            return ApplicationSettings.ApplicationCaptionBranded;
        }

        public IFrmWizardHomePage GetHomePage(IAgentServiceClient agentServiceClient)
        {
            // A new home page on each call, given the agent client to use.
            return new HomePage(agentServiceClient);
        }
    }
}

namespace SOSOnlineBackup.Client.Library.MVP
{
    public enum RedrawSuspendMode
    {
        /// <summary>
        /// FrmWizard lays out each change as it happens.
        /// </summary>
        None,
        /// <summary>
        /// FrmWizard suspends layout while it swaps in a step.
        /// </summary>
        AllControls
    }

    public interface IWizardPresenter : IDisposable
    {
        string TextSubmit { get; set; }

        Form GetView();
    }

    public class PresenterLoader
    {
        public IWizardPresenter GetPresenter(Wizard wizard, RedrawSuspendMode redrawSuspendMode)
        {
            // The returned FrmWizard is both presenter and view; its Dispose comes from Form.
            return new FrmWizard(wizard, redrawSuspendMode);
        }
    }
}

namespace SOSOnlineBackup.Client.Library.MVP.Core
{
    public interface IContext
    {
        IFrmWizardHomePage FrmWizardHomePage { get; }

        void ShowStartupWizard(StartupModes wizardMode, Action<bool> backHome = null);

        void ShowOptions();

        void OpenSetupWizard(Wizard wizard, bool integrateToHomePage);
    }
}

namespace SOSOnlineBackup.Client.Library.MVP.Views
{
    public interface IWizardView
    {
        /// <summary>
        /// True when the wizard finished, false when it was cancelled.
        /// </summary>
        event Action<bool?> Completed;
    }

    public interface IFrmWizardHomePage
    {
        bool IsLogout { get; }

        bool GoToClassicView { get; }

        bool Recreate { get; set; }

        string LocalBackupFile { get; set; }

        Icon Icon { set; }

        string Text { get; set; }

        bool ForceShowExchange { get; set; }

        double Left { get; }

        double Top { get; }

        void Show();

        void Hide();

        void Close();

        void GoToWelcomePage(Action<StartupModes> done);

        void GoToHomePage();

        void SetWindowsFormsContent(Form form);
    }
}

namespace SOSOnlineBackup.Client.Library.Wizards
{
    public enum StartupModes
    {
        None,
        EasySetup,
        FullSetup,
        PassPhrase
    }

    /// <summary>
    /// One page of a wizard; Apply runs when the wizard finishes.
    /// </summary>
    public class WizardStep
    {
        public WizardStep(string title, Control view, Action apply)
        {
            Title = title;
            View = view;
            Apply = apply;
        }

        public string Title { get; private set; }

        public Control View { get; private set; }

        /// <summary>
        /// Null for a page that only collects or shows data; FrmWizard skips such steps on Finish.
        /// </summary>
        public Action Apply { get; private set; }
    }

    public class Wizard
    {
        public Wizard(params WizardStep[] steps)
        {
            // The params array is kept as the list without a copy; its order is the order steps
            // are shown and applied.
            Steps = steps;
        }

        public IList<WizardStep> Steps { get; private set; }
    }

    public sealed class OnlineBackupWizardContext : IDisposable
    {
        public event EventHandler OnLogin;

        public bool IsAdmin { get; set; }

        public Account Account { get; set; }

        /// <summary>
        /// Tells the handlers that a sign-in in this context succeeded.
        /// </summary>
        public void RaiseOnLogin()
        {
            // The handler is copied to a local before the null check and call.
            var handler = OnLogin;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Drops every handler, so the context keeps no reference to subscribers and a later
            // RaiseOnLogin does nothing.
            OnLogin = null;
        }
    }

    public class WizardBuilder
    {
        /// <summary>
        /// One step: the user's documents folder is backed up.
        /// </summary>
        public Wizard BuildEasySetupWizard(OnlineBackupWizardContext context)
        {
            // The documents path is resolved when the wizard is built, and that same path is saved
            // on Apply.
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return new Wizard(new WizardStep("Easy setup", new Label { Text = "Your documents folder will be backed up:\n" + documents },
                () => SaveBackupset(context.Account, new[] { documents })));
        }

        /// <summary>
        /// The folders to back up, then a review of them.
        /// </summary>
        public Wizard BuildSetupWizard(OnlineBackupWizardContext context)
        {
            var folders = new ListBox { Dock = DockStyle.Fill };
            var add = new Button { Text = "Add folder...", Dock = DockStyle.Bottom };
            add.Click += (sender, e) =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    // Duplicates are skipped by string equality, so the same path picked twice is
                    // listed once while paths differing only in letter case are both kept.
                    if (dialog.ShowDialog() == DialogResult.OK && !folders.Items.Contains(dialog.SelectedPath))
                    {
                        folders.Items.Add(dialog.SelectedPath);
                    }
                }
            };
            var remove = new Button { Text = "Remove folder", Dock = DockStyle.Bottom };
            remove.Click += (sender, e) => folders.Items.Remove(folders.SelectedItem);
            // The list is added before the two bottom-docked buttons, so the buttons take their
            // strips first and the list fills the rest; FrmWizard docks the panel itself.
            var choose = new Panel();
            choose.Controls.AddRange(new Control[] { folders, add, remove });
            var review = new Label();
            // The review text is rebuilt whenever the label's visibility changes, such as when it
            // is put on the page, so going Back, editing and Next again shows the current folders.
            review.VisibleChanged += (sender, e) => review.Text = "These folders will be backed up:\n" + string.Join("\n", folders.Items.Cast<string>());
            return new Wizard(
                new WizardStep("Choose the folders to back up", choose, null),
                new WizardStep("Full setup", review, () => SaveBackupset(context.Account, folders.Items.Cast<string>())));
        }

        /// <summary>
        /// One step whose passphrase the account verifies and then keeps.
        /// </summary>
        public Wizard BuildPassPhraseWizard(OnlineBackupWizardContext context)
        {
            var passPhrase = new TextBox { UseSystemPasswordChar = true };
            return new Wizard(new WizardStep("Enter the passphrase of your account", passPhrase, () =>
            {
                // Only the protected form of the passphrase is passed on and kept, never the typed
                // text.
                var encrypted = ProtectString.Protect(passPhrase.Text);
                // If VerifyPassphrase throws, the passphrase is not stored, nothing is saved, and
                // FrmWizard shows the error and stays open.
                context.Account.VerifyPassphrase(encrypted);
                context.Account.PassPhraseEncrypted = encrypted;
                Global.AccountRepository.Save(context.Account);
            }));
        }

        private static void SaveBackupset(Account account, IEnumerable<string> folders)
        {
            // BuildSettings.IsPmu is read at save time and picks the PMU or standard set for the
            // account's login.
            new BackupsetRepository().Save(account.Login, BuildSettings.IsPmu ? BackupOption.Pmu : BackupOption.Standard, folders);
            // The state is set after the backup set is saved, then the account is persisted with
            // it.
            account.EasyBackupState = EasyBackupState.Configured;
            Global.AccountRepository.Save(account);
        }
    }
}
