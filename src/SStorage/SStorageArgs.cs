/*
 * Parses a command-line argument array into flags, credentials, a session value and a leftover
 * command line, all inside the constructor. Whole-argument switches match case-insensitively,
 * while username, password and session come from the first argument starting with their prefix.
 * The command line is kept only when no other setting was found, and SetupWizardHost reads these
 * values and clears service mode through the public setter.
 */
namespace SStorage {
using System.Linq;
using SOSOnlineBackup.Client.Library;
using SOSOnlineBackup.Common;
public sealed class SStorageArgs
 {
    bool adminMode;
    bool serviceMode;
    bool delayed;
    bool skipUpdate;
    bool hidden;
    string username;
    string password;
    string commandLine;
    bool restart;
    string sessionId;

    public SStorageArgs (string[  ] args) {
        // A null or empty array leaves every flag false and every string null, including the
        // command line.
        if (args != null && args.Length > 0) {
            SetServiceMode(args.Any(arg => arg.Equals(StringLookup.az(-253694882), System.StringComparison.OrdinalIgnoreCase)));
            // Delayed mode needs both the switch and a build that allows delaying; the switch
            // alone yields false.
            SetDelayed(args.Any(arg => arg.Equals(StringLookup.az(-253694549), System.StringComparison.OrdinalIgnoreCase)) && BuildLoader.Build.CanDelay);
            SetSkipUpdate(args.Any(arg => arg.Equals(StringLookup.az(-253694540), System.StringComparison.OrdinalIgnoreCase)));
            SetHidden(args.Any(arg => arg.Equals(StringLookup.az(-253694584), System.StringComparison.OrdinalIgnoreCase)));
            SetRestart(args.Any(arg => arg.Equals(StringLookup.az(-253694568), System.StringComparison.OrdinalIgnoreCase)));
            SetAdminMode(args.Any(arg => arg.Equals(StringLookup.az(-253694488), System.StringComparison.OrdinalIgnoreCase)));
            // The compound OR only ever turns this shared static on, so a value set elsewhere
            // survives, and the command-line check below reads it.
            BuildSettings.SwitchOffRadialPointSdkAuthorization |= args.Any(arg => arg.Equals(StringLookup.az(-253694475), System.StringComparison.OrdinalIgnoreCase));
            // StartsWith without a comparison argument is case-sensitive, unlike the switches
            // above, and only the first matching argument is used.
            var usernameArgument = args.FirstOrDefault(arg => arg.StartsWith(StringLookup.az(-253694687)));
            // The first ten characters are dropped; an argument of ten characters or fewer is
            // ignored and leaves the username null.
            if (!string.IsNullOrEmpty(usernameArgument) && usernameArgument.Length > 10) {
                SetUsername(usernameArgument.Substring(10));
            }
            var passwordArgument = args.FirstOrDefault(arg => arg.StartsWith(StringLookup.az(-253694666)));
            if (!string.IsNullOrEmpty(passwordArgument) && passwordArgument.Length > 10) {
                SetPassword(passwordArgument.Substring(10));
            }
            // The session value drops the first five characters rather than ten.
            var sessionArgument = args.FirstOrDefault(arg => arg.StartsWith(StringLookup.az(-253694713)));
            if (!string.IsNullOrEmpty(sessionArgument)) {
                SetSessionId(sessionArgument.Substring(5));
            }
            // Admin mode is not part of this test, so an admin switch on its own still lets the
            // command line be stored.
            if (!IsServiceMode() && !IsSkipUpdate() && !IsDelayed() && !IsHidden() && !IsRestart() && !BuildSettings.SwitchOffRadialPointSdkAuthorization && string.IsNullOrEmpty(GetUsername()) && string.IsNullOrEmpty(GetPassword()) && string.IsNullOrEmpty(GetSessionId())) {
                // Every argument is followed by the same separator; only the text before the first
                // double quote is kept and trimmed, and with no quote the whole joined string
                // remains.
                var
 joinedArguments = args.Aggregate(string.Empty, (joined, arg) => joined + arg + StringLookup.az(-253694701));
                SetCommandLine(joinedArguments.Split(new[ ] { '\"' })[0].Trim());
            }
        }
    }

        public bool IsAdminMode () {
            return adminMode;
        }

        void SetAdminMode (bool value) {
            adminMode = value;
        }

        public bool IsServiceMode () {
            return serviceMode;
        }

        /// <summary>
        /// Public so the wizard host can clear service mode once the wizard is shown.
        /// </summary>
        public void SetServiceMode (bool value) {
            serviceMode = value;
        }

        public bool IsDelayed () {
            return delayed;
        }

        void SetDelayed (bool value) {
            delayed = value;
        }

        public bool IsSkipUpdate () {
            return skipUpdate;
        }

        void SetSkipUpdate (bool value) {
            skipUpdate = value;
        }

        public bool IsHidden () {
            return hidden;
        }

        void SetHidden (bool value) {
            hidden = value;
        }

        public string GetUsername () {
            return username;
        }

        void SetUsername (string value) {
            username = value;
        }

        public string GetPassword () {
            return password;
        }

        void SetPassword (string value) {
            password = value;
        }

        public string GetCommandLine () {
            return commandLine;
        }

        public void SetCommandLine (string value) {
            commandLine = value;
        }

        public bool IsRestart () {
            return restart;
        }

        void SetRestart (bool value) {
            restart = value;
        }

        public string GetSessionId () {
            return sessionId;
        }

        void SetSessionId (string value) {
            sessionId = value;
        }

        /// <summary>
        /// Credentials count only when both username and password are non-empty.
        /// </summary>
        public bool HasCredentials () {
            return !string.IsNullOrEmpty(GetUsername()) && !string.IsNullOrEmpty(GetPassword());
        }
    }
}
