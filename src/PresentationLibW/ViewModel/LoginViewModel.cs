/*
 * Holds the state behind the sign-in window. LoginViewModel only holds a SignInViewModel; the view
 * binds to its fields and runs OnSignIn through the SignIn command. A successful sign-in
 * authenticates through AuthService, saves the account, records the login and auto-login choice in
 * Config, hands the account to the wizard context and raises SignedIn. Known failures become the
 * Error text, and an MFA refusal also sets MfaRequired. Only MfaRequired and Error raise change
 * notifications.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows.Input;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Exceptions;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Client.Library.AppServices;
using SOSOnlineBackup.Client.Library.Exceptions;
using SOSOnlineBackup.Client.Library.Wizards;
using SOSOnlineBackup.Common;

namespace PresentationLibW.ViewModel
{
    public class LoginViewModel
    {
        public LoginViewModel(OnlineBackupWizardContext context)
        {
            SignInViewModel = new SignInViewModel(context);
        }

        public SignInViewModel SignInViewModel { get; private set; }
    }

    public class SignInViewModel : INotifyPropertyChanged
    {
        private readonly OnlineBackupWizardContext _context;
        private bool _mfaRequired;
        private string _error;

        public SignInViewModel(OnlineBackupWizardContext context)
        {
            _context = context;
            // Username and the auto-login choice start from the last saved settings.
            Username = Config.Instance.LastLogin;
            AutoLogin = Config.Instance.AutoLogin;
            SignIn = new Command(OnSignIn);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler SignedIn;

        public string Username { get; set; }

        public string Password { get; set; }

        public bool AutoLogin { get; set; }

        public bool ShowAutoLogin
        {
            // Comes from the build settings, not from the user's config.
            get { return BuildSettings.ShowLogInAutomatically; }
        }

        public string MfaCode { get; set; }

        /// <summary>
        /// Set once the service asked for the second factor.
        /// </summary>
        public bool MfaRequired
        {
            get { return _mfaRequired; }
            private set { _mfaRequired = value; OnPropertyChanged("MfaRequired"); }
        }

        public string Error
        {
            get { return _error; }
            private set { _error = value; OnPropertyChanged("Error"); }
        }

        public Command SignIn { get; private set; }

        /// <summary>
        /// Signs in; the account is stored with its password, and the context announces the login.
        /// </summary>
        private void OnSignIn()
        {
            try
            {
                // MfaCode stays null until the view sets it, and it is sent with every attempt.
                var account = new AuthService().Auth(new Credentials { Login = Username, Password = Password }, MfaCode, null);
                // The repository stores the password through PasswordProtected, protected for the
                // current Windows user.
                Global.AccountRepository.Save(account);
                Config.Instance.LastLogin = account.Login;
                Config.Instance.AutoLogin = AutoLogin;
                Config.Instance.Save();
                // Clears any message left by an earlier failed attempt.
                Error = null;
                _context.Account = account;
                // The account is set first, so login handlers can read it.
                _context.RaiseOnLogin();
                // The handler is copied to a local before the null check, so a concurrent
                // unsubscribe cannot null it between check and call.
                var handler = SignedIn;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            catch (MfaAuthException e)
            {
                // No path in this class sets it back to false, so the code field stays requested
                // for later attempts.
                MfaRequired = true;
                Error = e.Message;
            }
            catch (CommunicationException)
            {
                // Communication failures show a fixed resource text, not the exception's message.
                // Any other exception type propagates out of Execute.
                Error = Resources.CommunicationErrorMessage;
            }
            catch (SOSException e)
            {
                Error = e.Message;
            }
        }

        private void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// CanExecute always returns true, so nothing ever raises CanExecuteChanged and its accessors
    /// drop subscribers.
    /// </summary>
    public sealed class Command : ICommand
    {
        private readonly Action _execute;

        public Command(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The command parameter is ignored.
            Execute();
        }

        public void Execute()
        {
            _execute();
        }
    }
}
