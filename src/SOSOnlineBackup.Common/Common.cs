/*
 * Shared static helpers: build flags read from App.config appSettings, localized strings looked up
 * through a replaceable ResourceManager, the embedded application icon, and a front for the
 * "SysLog" log of the shared context. Apart from a value set on
 * SwitchOffRadialPointSdkAuthorization, every flag read goes back to the configuration, and every
 * string read goes back to the current ResourceManager.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Resources;
using SOSOnlineBackup.Client.Library;

namespace SOSOnlineBackup.Common
{
    /// <summary>
    /// The build flavour's flags, read from the appSettings of App.config.
    /// </summary>
    public static class BuildSettings
    {
        /// <summary>
        /// Null means no override; once set, its value wins over App.config for the rest of the
        /// process.
        /// </summary>
        private static bool? _switchOffRadialPointSdkAuthorization;

        public static bool SwitchOffRadialPointSdkAuthorization
        {
            get { return _switchOffRadialPointSdkAuthorization ?? Flag("SwitchOffRadialPointSdkAuthorization", false); }
            set { _switchOffRadialPointSdkAuthorization = value; }
        }

        public static bool ShowLogInAutomatically
        {
            // True when the key is missing or cannot be parsed.
            get { return Flag("ShowLogInAutomatically", true); }
        }

        public static bool IsPmu
        {
            get { return Flag("IsPmu", false); }
        }

        public static bool HideChangeAccountType
        {
            get { return Flag("HideChangeAccountType", false); }
        }

        internal static bool Flag(string name, bool defaultValue)
        {
            bool value;
            // TryParse takes "true" or "false" in any letter case, with surrounding spaces
            // allowed; a missing key, "1" or "yes" all fail, so the default is returned.
            return bool.TryParse(ConfigurationManager.AppSettings[name], out value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// The strings of Resources.resx; ResourceOverrider may replace the ResourceManager with a branding one.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Settable so another manager can take over; Get always reads whichever manager is
        /// current.
        /// </summary>
        public static ResourceManager ResourceManager { get; set; } = new ResourceManager("SOSOnlineBackup.Common.Resources", typeof(Resources).Assembly);

        public static string CheckInternetConnection { get { return Get("CheckInternetConnection"); } }

        public static string CommunicationErrorMessage { get { return Get("CommunicationErrorMessage"); } }

        public static string Wizard_FinishButton_Text { get { return Get("Wizard_FinishButton_Text"); } }

        public static string GenericHomePageView_PromptForAccountType_Account_type_changing_caused_an_error_
        {
            get { return Get("GenericHomePageView_PromptForAccountType_Account_type_changing_caused_an_error_"); }
        }

        private static string Get(string name)
        {
            // Looked up in CurrentUICulture with the usual fallback through parent cultures to the
            // neutral resources; a name found nowhere returns null.
            return ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
        }
    }

    public static class ImageResource
    {
        /// <summary>
        /// A blank placeholder icon, embedded in the assembly.
        /// </summary>
        public static Icon ApplicationIcon
        {
            // A new Icon over a new resource stream on each read, so each caller gets its own
            // instance.
            get { return new Icon(typeof(ImageResource).Assembly.GetManifestResourceStream("SOSOnlineBackup.Common.ApplicationIcon.ico")); }
        }
    }

    /// <summary>
    /// Writes to the "SysLog" log of the shared context.
    /// </summary>
    public static class SysLog
    {
        public static void Debug(string message, params object[] args)
        {
            // The log is looked up by name through Context.I on each call; message and args go
            // unchanged to the logger, which formats them.
            Context.I.LogManager.GetLog("SysLog").Debug(message, args);
        }

        public static void Info(string message, params object[] args)
        {
            Context.I.LogManager.GetLog("SysLog").Info(message, args);
        }

        public static void Warn(string message, params object[] args)
        {
            Context.I.LogManager.GetLog("SysLog").Warn(message, args);
        }

        public static void Error(Exception exception, string message = null)
        {
            // The message is optional and passed as null when not given.
            Context.I.LogManager.GetLog("SysLog").Error(exception, message);
        }
    }
}

namespace SOSOnlineBackup.Common.Exceptions
{
    /// <summary>
    /// Thrown to abort startup.
    /// </summary>
    public class ApplicationShutdownException : Exception
    {
    }
}
