/*
 * Windows Forms dialogs of the client, most built on one base form that stacks controls top to
 * bottom and closes from buttons at the bottom right, plus the step-by-step wizard window. Each
 * dialog reports its outcome through the button that closed it: DialogResult, plus values or flags
 * the caller reads after closing, such as PassPhrase, NewSecurityType, LanguageChanged, IsLogout
 * or RunWizards. FrmWizard shows one step of a Wizard at a time, runs the steps' Apply actions on
 * Finish, and raises Completed when it closes, with true only after a Finish in which every Apply
 * succeeded. Message boxes and form captions use the branded application caption from
 * ApplicationSettings.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using SOS.Client.Core.Helpers;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOSOnlineBackup.Client.Library.Core.User;
using SOSOnlineBackup.Client.Library.MVP;
using SOSOnlineBackup.Client.Library.MVP.Views;
using SOSOnlineBackup.Client.Library.Repositories;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Rebrand;
using SOSOnlineBackup.SAgent.Contracts;

namespace SOSOnlineBackup.Client.Library.UI
{
    /// <summary>
    /// Each member is defined from the matching MessageBoxButtons value so Show can cast one to the
    /// other; only OK exists.
    /// </summary>
    public enum SOSMessageBoxButtons
    {
        OK = MessageBoxButtons.OK
    }

    public static class SOSMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, SOSMessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The cast back to MessageBoxButtons holds because every member carries a
            // MessageBoxButtons value; the caption is always the branded one, whatever the caller
            // shows.
            return MessageBox.Show(owner, text, ApplicationSettings.ApplicationCaptionBranded, (MessageBoxButtons)buttons, icon);
        }
    }

    /// <summary>
    /// A form of controls one under the other, with its buttons at the bottom right.
    /// </summary>
    public class DialogForm : Form
    {
        /// <summary>
        /// The body stacks controls top to bottom without wrapping and scrolls once they outgrow
        /// the 440 by 280 client area.
        /// </summary>
        private readonly FlowLayoutPanel _body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
        /// <summary>
        /// With RightToLeft flow the first button added sits at the far right, so OK added before
        /// Cancel ends up to the right of it.
        /// </summary>
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };

        public DialogForm()
        {
            Text = ApplicationSettings.ApplicationCaptionBranded;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 280);
            // The fill panel is added before the bottom-docked button panel, so the buttons take
            // their strip first and the body fills what is left.
            Controls.Add(_body);
            Controls.Add(_buttons);
        }

        /// <summary>
        /// Each control is set 400 wide, which fits the 440-pixel body less its 8-pixel padding on
        /// both sides (424); the same control is returned so constructors can keep a typed
        /// reference.
        /// </summary>
        protected T Add<T>(T control) where T : Control
        {
            control.Width = 400;
            _body.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// The button runs the action, sets the result and closes the form, modal or not.
        /// </summary>
        protected Button AddButton(string text, DialogResult result, Action action = null)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) =>
            {
                if (action != null)
                {
                    // The action runs before DialogResult and Close, so if it throws, the form
                    // stays open and its result is not set.
                    action();
                }
                // On a modal form setting DialogResult ends ShowDialog; the Close after it is what
                // closes a form shown with Show.
                DialogResult = result;
                Close();
            };
            _buttons.Controls.Add(button);
            return button;
        }
    }

    public class FrmException : DialogForm
    {
        public FrmException(Exception exception)
        {
            // The text AllMessages returns for the exception, a blank line, then the stack trace,
            // in a read-only box that scrolls both ways.
            Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Height = 220, Text = exception.AllMessages() + Environment.NewLine + Environment.NewLine + exception.StackTrace });
            // As AcceptButton, OK is pressed by Enter.
            AcceptButton = AddButton("OK", DialogResult.OK);
        }
    }

    public class FrmUltrasafeMaxPassPhrase : DialogForm
    {
        private readonly TextBox _passPhrase;

        public FrmUltrasafeMaxPassPhrase()
        {
            Add(new Label { Text = "Your UltraSafe Max account needs its passphrase:", AutoSize = true });
            // Add returns the masked TextBox, kept so PassPhrase can read it after the dialog
            // closes.
            _passPhrase = Add(new TextBox { UseSystemPasswordChar = true });
            AcceptButton = AddButton("OK", DialogResult.OK);
            // As CancelButton, Escape presses Cancel, which sets DialogResult.Cancel.
            CancelButton = AddButton("Cancel", DialogResult.Cancel);
        }

        public string PassPhrase
        {
            // Returns the text as typed, empty when nothing was entered, whichever button closed
            // the form; callers check DialogResult first.
            get { return _passPhrase.Text; }
        }
    }

    public class FrmChangeAccountTypeDialog : DialogForm
    {
        private readonly ComboBox _securityType;
        private readonly TextBox _passPhrase;

        /// <summary>
        /// Offers the security types other than the current one.
        /// </summary>
        public FrmChangeAccountTypeDialog(SecurityType current)
        {
            Add(new Label { Text = "Change the security type of your account to:", AutoSize = true });
            _securityType = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // Every SecurityType value but current, boxed; with three values and current the
            // second, the list holds the first and third.
            _securityType.Items.AddRange(Enum.GetValues(typeof(SecurityType)).Cast<object>().Where(t => !t.Equals(current)).ToArray());
            // The first remaining type is preselected, so NewSecurityType has a value even if the
            // user never opens the list.
            _securityType.SelectedIndex = 0;
            Add(new Label { Text = "Passphrase (UltraSafe Max):", AutoSize = true });
            // The passphrase box is shown for every target type; the dialog itself does not tie it
            // to the chosen type.
            _passPhrase = Add(new TextBox { UseSystemPasswordChar = true });
            AcceptButton = AddButton("OK", DialogResult.OK);
            CancelButton = AddButton("Cancel", DialogResult.Cancel);
        }

        public SecurityType NewSecurityType
        {
            // Items were added as boxed SecurityType values, so unboxing the selection back to the
            // enum holds.
            get { return (SecurityType)_securityType.SelectedItem; }
        }

        public string PassPhrase
        {
            get { return _passPhrase.Text; }
        }
    }

    public class FrmOptions : DialogForm
    {
        private readonly ComboBox _language;

        public FrmOptions(IAgentServiceClient agentServiceClient)
        {
            // The agent's connection state is read once, when the dialog is built, and does not
            // update while it is open.
            Add(new Label { Text = agentServiceClient.IsConnected ? "Backup agent: connected" : "Backup agent: not connected", AutoSize = true });
            Add(new Label { Text = "Language:", AutoSize = true });
            _language = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "NativeName" });
            // The invariant culture stands for no language set and is listed first.
            _language.Items.Add(CultureInfo.InvariantCulture);
            // Neutral cultures, leaving out the one with an empty name (the invariant one, already
            // listed), sorted and shown by NativeName.
            _language.Items.AddRange(CultureInfo.GetCultures(CultureTypes.NeutralCultures).Where(c => c.Name != string.Empty).OrderBy(c => c.NativeName).ToArray());
            // An empty or null Config language selects the invariant entry; otherwise a new
            // CultureInfo is matched against the listed cultures by CultureInfo equality.
            _language.SelectedItem = string.IsNullOrEmpty(Config.Instance.Language) ? CultureInfo.InvariantCulture : new CultureInfo(Config.Instance.Language);
            AcceptButton = AddButton("OK", DialogResult.OK, () =>
            {
                // The invariant culture's Name is empty, so choosing it stores an empty string as
                // the language.
                var language = ((CultureInfo)_language.SelectedItem).Name;
                // A null stored language counts as empty, so picking the invariant entry when none
                // was set is no change; stored "de" and chosen "fr" gives true.
                LanguageChanged = language != (Config.Instance.Language ?? string.Empty);
                Config.Instance.Language = language;
                // Config is written only from the OK action; Cancel leaves it untouched.
                Config.Instance.Save();
            });
            CancelButton = AddButton("Cancel", DialogResult.Cancel);
        }

        /// <summary>
        /// Set only by OK, so it stays false after Cancel or closing the window.
        /// </summary>
        public bool LanguageChanged { get; private set; }
    }

    /// <summary>
    /// The home page of the classic view.
    /// </summary>
    public class FrmClassicView : DialogForm
    {
        public FrmClassicView(Account account)
        {
            Add(new Label { Text = "Signed in as " + account.Login, AutoSize = true });
            // Both buttons return OK; the caller tells them apart by IsLogout and RunWizards, at
            // most one of which is set.
            AddButton("Log out", DialogResult.OK, () => IsLogout = true);
            AddButton("Run wizards", DialogResult.OK, () => RunWizards = true);
        }

        public bool IsLogout { get; private set; }

        public bool RunWizards { get; private set; }
    }

    /// <summary>
    /// The folders of the signed-in account's PMU backup set.
    /// </summary>
    public class FrmPmuSetup : DialogForm
    {
        public FrmPmuSetup()
        {
            Add(new Label { Text = "PMU backup set:", AutoSize = true });
            var folders = Add(new ListBox { Height = 180 });
            // Reads the PMU backup set of Global.Account's login, so an account must be signed in
            // before this form is built; each loaded entry becomes one list item.
            folders.Items.AddRange(new BackupsetRepository().Load(Global.Account.Login, BackupOption.Pmu).ToArray<object>());
            AddButton("Close", DialogResult.OK);
        }
    }

    /// <summary>
    /// The wizard: one step at a time with Back, Next, Finish and Cancel. It is its own presenter.
    /// </summary>
    public class FrmWizard : Form, IWizardView, IWizardPresenter
    {
        private readonly Wizard _wizard;
        private readonly RedrawSuspendMode _redrawSuspendMode;
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(SystemFonts.DefaultFont.FontFamily, 11) };
        private readonly Panel _page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        private readonly Button _back = new Button { Text = "< Back", AutoSize = true };
        private readonly Button _next = new Button { Text = "Next >", AutoSize = true };
        private readonly Button _finish = new Button { Text = "Finish", AutoSize = true };
        private readonly Button _cancel = new Button { Text = "Cancel", AutoSize = true };
        /// <summary>
        /// Position in _wizard.Steps of the step on show; only ShowStep changes it.
        /// </summary>
        private int _index;
        /// <summary>
        /// Set only by a Finish in which every Apply succeeded; OnFormClosed passes it to
        /// Completed.
        /// </summary>
        private bool _finished;

        public FrmWizard(Wizard wizard, RedrawSuspendMode redrawSuspendMode)
        {
            _wizard = wizard;
            _redrawSuspendMode = redrawSuspendMode;
            Text = ApplicationSettings.ApplicationCaptionBranded;
            ClientSize = new Size(520, 360);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // Right-to-left flow puts Cancel rightmost, then Finish, Next and Back.
            buttons.Controls.AddRange(new Control[] { _cancel, _finish, _next, _back });
            // The fill page goes first so the top-docked title and bottom-docked buttons take
            // their strips before it fills the rest.
            Controls.AddRange(new Control[] { _page, _title, buttons });
            // Back and Next stay in range because ShowStep disables Back on the first step and
            // Next on the last.
            _back.Click += (sender, e) => ShowStep(_index - 1);
            _next.Click += (sender, e) => ShowStep(_index + 1);
            _finish.Click += (sender, e) => Finish();
            _cancel.Click += (sender, e) => Close();
            // Step 0 is shown from the constructor, so a Wizard needs at least one step.
            ShowStep(0);
        }

        public event Action<bool?> Completed;

        /// <summary>
        /// Renames the Finish button, for example to a localized label.
        /// </summary>
        public string TextSubmit
        {
            get { return _finish.Text; }
            set { _finish.Text = value; }
        }

        public Form GetView()
        {
            // The form is its own view, as it is its own presenter.
            return this;
        }

        private void ShowStep(int index)
        {
            // With AllControls, layout is suspended while the page is swapped and runs once on
            // ResumeLayout; with None each change lays out as it happens.
            if (_redrawSuspendMode == RedrawSuspendMode.AllControls)
            {
                SuspendLayout();
            }
            _index = index;
            var step = _wizard.Steps[index];
            step.View.Dock = DockStyle.Fill;
            // Clear takes the old view off the page without disposing it, so Back shows the same
            // control with what the user entered.
            _page.Controls.Clear();
            _page.Controls.Add(step.View);
            _title.Text = step.Title;
            _back.Enabled = index > 0;
            _next.Enabled = index < _wizard.Steps.Count - 1;
            // Finish is enabled only on the last step; with three steps, index 0 gives Back off,
            // Next on, Finish off, and index 2 gives Back on, Next off, Finish on; a single step
            // has only Finish.
            _finish.Enabled = !_next.Enabled;
            if (_redrawSuspendMode == RedrawSuspendMode.AllControls)
            {
                ResumeLayout();
            }
        }

        /// <summary>
        /// Applies the steps in order; a refusal is shown and the wizard stays open.
        /// </summary>
        private void Finish()
        {
            try
            {
                // Steps without an Apply only collect or show data and are skipped; the rest run
                // in step order.
                foreach (var step in _wizard.Steps.Where(s => s.Apply != null))
                {
                    step.Apply();
                }
            }
            catch (Exception e)
            {
                // Any exception from an Apply is shown as an error box; Apply calls that already
                // ran before it are not undone.
                SOSMessageBox.Show(this, e.AllMessages(), SOSMessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning leaves _finished false and the form open, so the user can change the
                // input and press Finish again.
                return;
            }
            _finished = true;
            Close();
        }

        /// <summary>
        /// Closing the wizard other than by Finish counts as Cancel.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handler is copied to a local before the null check and call.
            var handler = Completed;
            if (handler != null)
            {
                handler(_finished);
            }
            // The base call comes after Completed, so FormClosed subscribers run after the
            // Completed handlers.
            base.OnFormClosed(e);
        }
    }
}
