/*
 * Hosts the setup wizard shown in service mode: a wizard context taken from the build feeds the
 * build's wizard builder and presenter loader, and the resulting view is shown as a Windows Forms
 * form. TryShowWizard is the entry point and creates the context on demand, while a login through
 * the context copies its account to Global.Account and releases the wizard once it is no longer
 * wanted. Closing the presenter's form raises the account-changed event, whose handlers decide
 * through SetFinished whether the presenter is disposed.
 */
using System.Linq;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.Core;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.MVP;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;
using SStorage;

public sealed class SetupWizardHost {
    Wizard
     wizard;
    OnlineBackupWizardContext
     wizardContext;
    IWizardPresenter
     presenter;
    readonly Build build;
    readonly SStorageArgs args;
    System.EventHandler<WizardFinishedEventArgs> accountChanged;

    public SetupWizardHost (Build build, SStorageArgs args) {
        this.build = build;
        this.args = args;
    }

    /// <summary>
    /// Builds a combined copy and swaps it in only if the field is unchanged; if another thread
    /// swapped first, the loop retries with the newer value, so no handler is lost.
    /// </summary>
    public void AddAccountChangedHandler (System.EventHandler < WizardFinishedEventArgs > handler) {
        var current = accountChanged;
        System.EventHandler<WizardFinishedEventArgs>
         expected;
        do {
            expected = current;
            var combined = (System.EventHandler
<WizardFinishedEventArgs>
)(System.Delegate.Combine(expected, handler));
            current = System.Threading.Interlocked.CompareExchange<System.EventHandler<WizardFinishedEventArgs>>(ref accountChanged, combined, expected);
        } while ((object) current != (object) expected);
    }

    /// <summary>
    /// Same retry loop as the add, using Delegate.Remove; removing a handler that is not registered
    /// leaves the delegate as it was.
    /// </summary>
    public void RemoveAccountChangedHandler (System.EventHandler < WizardFinishedEventArgs > handler) {
        var current = accountChanged;
        System.EventHandler<WizardFinishedEventArgs>
         expected;
        do {
            expected = current;
            var remaining = (System.EventHandler
<WizardFinishedEventArgs>
)(System.Delegate.Remove(expected, handler));
            current = System.Threading.Interlocked.CompareExchange<System.EventHandler<WizardFinishedEventArgs>>(ref accountChanged, remaining, expected);
        } while ((object) current != (object) expected);
    }

    public OnlineBackupWizardContext
     GetWizardContext () {
        return wizardContext;
    }

    /// <summary>
    /// Unsubscribes before disposing so the old context no longer reaches OnWizardLogin.
    /// </summary>
    public void ReleaseWizardContext () {
        if (wizardContext != null) {
            wizardContext.OnLogin -= OnWizardLogin;
            wizardContext.Dispose();
        }
    }

    public void CreateWizardContext () {
        // Releases any previous context first so its login handler is detached before the new one
        // is attached.
        ReleaseWizardContext();
        wizardContext = build.Context;
        wizardContext.OnLogin += OnWizardLogin;
        wizardContext.IsAdmin = args.IsAdminMode();
        // Fills in Global.Account only when the context has no account of its own; if both are
        // null the context's account stays null.
        if ((
wizardContext.Account ?? Global.Account
) != null) {
            wizardContext.Account = wizardContext.Account ?? Global.Account;
        }
    }

    /// <summary>
    /// Returns true only when the wizard is wanted and a view was built; clearing service mode
    /// afterwards makes ShouldShowWizard false, so the next login through the context releases the
    /// wizard and presenter.
    /// </summary>
    public bool TryShowWizard () {
        if (ShouldShowWizard()) {
            IWizardView
             view;
            if (!BuildWizardView(StartupModes.FullSetup, out view)) {
                return false;
            }
            ((System.Windows.Forms.Form) view).Closed += OnWizardFormClosed;
            ((System.Windows.Forms.Form) view).Show();
            args.SetServiceMode(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ignores forms other than the current presenter's view; with no subscribers the presenter is
    /// kept, and it is disposed only when a handler marks the arguments finished.
    /// </summary>
    void OnWizardFormClosed (object sender, System.EventArgs e) {
        var form = sender as System.Windows.Forms.Form;
        if (form != null) {
            form.Closed -= OnWizardFormClosed;
            if (presenter != null && form == presenter.GetView()) {
                var handler = accountChanged;
                if (handler != null) {
                    var
     eventArgs = new WizardFinishedEventArgs();
                    eventArgs.SetAccount(wizardContext.Account);
                    handler(this, eventArgs);
                    if (eventArgs.IsFinished()) {
                        presenter.Dispose();
                        presenter = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The account is copied before the check so Global.Account is current even when the wizard
    /// stays open.
    /// </summary>
    void OnWizardLogin (object sender, System.EventArgs e) {
        Global.Account = wizardContext.Account;
        if (!ShouldShowWizard()) {
            wizard = null;
            if (presenter != null) {
                presenter.Dispose();
            }
            presenter = null;
        }
    }

    /// <summary>
    /// True only in service mode with IsPmu false.
    /// </summary>
    public bool ShouldShowWizard () {
        return args.IsServiceMode() && !BuildSettings.IsPmu;
    }

    /// <summary>
    /// Creates the context on first use, builds the wizard for the mode and wraps it in a
    /// presenter; the result is false when no wizard, or one with no steps, comes back, and None
    /// throws.
    /// </summary>
    public bool BuildWizardView (StartupModes mode, out IWizardView view) {
        view = null;
        if (wizardContext == null) {
            CreateWizardContext();
        }
        switch (mode) {
        case StartupModes.EasySetup:
        wizard = build.WizardBuilder.BuildEasySetupWizard(wizardContext);
        break;
        case StartupModes.FullSetup:
        wizard = build.WizardBuilder.BuildSetupWizard(wizardContext);
        break;
        case StartupModes.PassPhrase:
        wizard = build.WizardBuilder.BuildPassPhraseWizard(wizardContext);
        break;
        case StartupModes.None:
        default:
        // Only EasySetup, FullSetup and PassPhrase are valid here.
        throw new System.ArgumentOutOfRangeException(StringLookup.az(-253695969), mode, null);
        }
        if (wizard != null && wizard.Steps.Any()) {
            presenter = build.PresenterLoader.GetPresenter(wizard, RedrawSuspendMode.None);
            presenter.TextSubmit = Resources.Wizard_FinishButton_Text;
            presenter.GetView().Icon = ImageResource.ApplicationIcon;
            view = (IWizardView) presenter.GetView();
        }
        return view != null;
    }
    /// <summary>
    /// Carries the account to handlers; a handler calls SetFinished(true) to have the host dispose
    /// the presenter.
    /// </summary>
    public sealed class WizardFinishedEventArgs : System.EventArgs
 {
        Account
         account;
        bool finished;

        public  WizardFinishedEventArgs () {
        }

        public Account
         GetAccount () {
            return account;
        }

        public void SetAccount (Account
 value) {
            account = value;
        }

        public bool IsFinished () {
            return finished;
        }

        public void SetFinished (bool value) {
            finished = value;
        }
    }
}
