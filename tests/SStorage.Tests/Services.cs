using System;
using System.IO;
using SOS.UI.Shared;
using SOSOnlineBackup.Client.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SStorage.Tests
{
    /// <summary>
    /// The services as App starts them, over a fresh data folder and the online service stand-in's accounts.
    /// </summary>
    internal static class Services
    {
        static Services()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnlineServiceAccounts.xml"),
                "<Accounts>" +
                "<Account login='anna' password='secret' easyBackup='true' />" +
                "<Account login='ben' password='secret' mfaCode='123456' />" +
                "<Account login='max' password='secret' securityType='UltraSafeMax' passPhrase='phrase' easyBackup='true' />" +
                "</Accounts>");
            // A new folder on each run, so the database starts empty.
            var folder = Path.Combine(Path.GetTempPath(), "SStorage.Tests." + Guid.NewGuid());
            SOSUISharedContextInitializer.Initialize();
            Bootstraper.SetupLogger(folder);
            Bootstraper.SetupDatabase(folder);
            Bootstraper.SetupWeb("https://localhost/OnlineBackup");
        }

        public static void Start()
        {
            // Clears the account a test signed in, so it can't leak into the next test.
            Global.Account = null;
        }
    }
}
