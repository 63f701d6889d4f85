using System;
using System.Reflection;

namespace SOSOnlineBackup.Common.Rebrand
{
    public static class ApplicationSettings
    {
        private static string _rebrandedCaption;

        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string ApplicationFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// The caption that SetRebranding set, else the title of the running program.
        /// </summary>
        public static string ApplicationCaptionBranded
        {
            get
            {
                var title = (Assembly.GetEntryAssembly() ?? typeof(ApplicationSettings).Assembly).GetCustomAttribute<AssemblyTitleAttribute>();
                return _rebrandedCaption ?? (title == null ? null : title.Title);
            }
        }

        public static string EnvironmentName { get; set; }

        public static bool BackupTabDisabled { get; set; }

        public static bool IntegrateWinFormsToHomePage
        {
            get { return BuildSettings.Flag("IntegrateWinFormsToHomePage", true); }
        }

        public static bool IntegrateOptionsToHomePage
        {
            get { return BuildSettings.Flag("IntegrateOptionsToHomePage", true); }
        }

        /// <summary>
        /// Null restores the program's own caption.
        /// </summary>
        public static void SetRebranding(string caption)
        {
            _rebrandedCaption = caption;
        }
    }
}
