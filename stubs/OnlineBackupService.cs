// Stand-in for the online backup service, a sign-in service that isn't here. It runs in-process over
// the XML file that the appSetting OnlineServiceAccounts names, relative to the program's folder:
// <Accounts><Account login="" password="" mfaCode="" securityType="Standard|UltraSafe|UltraSafeMax"
// passPhrase="" easyBackup="true|false" backedUpFiles="true|false" /></Accounts>
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using SOS.Client.Core.Exceptions;
using SOS.Contracts.Infiniscale.DataContracts.Mfa;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOSOnlineBackup.Client.Library.Exceptions;
using SOSOnlineBackup.Common.Rebrand;

namespace SOSOnlineBackup.Client.Library
{
    public static class OnlineBackupService
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Checks the password and, where the account has one, the second-factor code.
        /// </summary>
        public static SecurityType SignIn(string address, string login, string password, string mfaCode, out bool easyBackupAvailable)
        {
            lock (_lock)
            {
                var account = Find(address, login, password);
                var expectedCode = (string)account.Attribute("mfaCode");
                if (!string.IsNullOrEmpty(expectedCode) && mfaCode != expectedCode)
                {
                    throw new MfaAuthException(MfaAuthStateEnum.Failed, string.IsNullOrEmpty(mfaCode) ? "Enter the code of your second factor." : "The code of your second factor is wrong.");
                }
                easyBackupAvailable = (bool?)account.Attribute("easyBackup") ?? false;
                return SecurityTypeOf(account);
            }
        }

        /// <summary>
        /// The first passphrase given is kept; later ones must match it.
        /// </summary>
        public static void VerifyPassphrase(string address, string login, string password, string passPhrase)
        {
            lock (_lock)
            {
                var account = Find(address, login, password);
                var expected = (string)account.Attribute("passPhrase");
                if (string.IsNullOrEmpty(expected))
                {
                    account.SetAttributeValue("passPhrase", passPhrase);
                    account.Document.Save(AccountsFile);
                }
                else if (expected != passPhrase)
                {
                    throw new SOSException("The passphrase is wrong.");
                }
            }
        }

        public static void ChangeAccountType(string address, string login, string password, SecurityType securityType, string passPhrase)
        {
            lock (_lock)
            {
                var account = Find(address, login, password);
                if (securityType == SecurityTypeOf(account))
                {
                    throw new SOSException("The account already has this security type.");
                }
                if (securityType == SecurityType.UltraSafeMax && string.IsNullOrEmpty(passPhrase))
                {
                    throw new SOSException("An UltraSafe Max account needs a passphrase.");
                }
                account.SetAttributeValue("securityType", securityType);
                account.SetAttributeValue("passPhrase", passPhrase);
                account.Document.Save(AccountsFile);
            }
        }

        public static bool HasBackedUpFiles(string address, string login, string password)
        {
            lock (_lock)
            {
                return (bool?)Find(address, login, password).Attribute("backedUpFiles") ?? false;
            }
        }

        /// <summary>
        /// The product id of the installation, made at its first activation.
        /// </summary>
        public static string ActivateProduct(string address, Guid installationId)
        {
            lock (_lock)
            {
                var accounts = Load(address);
                var activation = accounts.Root.Elements("Activation").FirstOrDefault(a => (Guid)a.Attribute("installation") == installationId);
                if (activation == null)
                {
                    activation = new XElement("Activation", new XAttribute("installation", installationId), new XAttribute("product", Guid.NewGuid()));
                    accounts.Root.Add(activation);
                    accounts.Save(AccountsFile);
                }
                return (string)activation.Attribute("product");
            }
        }

        private static string AccountsFile
        {
            get { return Path.Combine(ApplicationSettings.ApplicationFolder, ConfigurationManager.AppSettings["OnlineServiceAccounts"] ?? "OnlineServiceAccounts.xml"); }
        }

        private static XDocument Load(string address)
        {
            if (string.IsNullOrEmpty(address) || !File.Exists(AccountsFile))
            {
                throw new EndpointNotFoundException("The online backup service at '" + address + "' is not reachable.");
            }
            return XDocument.Load(AccountsFile);
        }

        private static XElement Find(string address, string login, string password)
        {
            var account = Load(address).Root.Elements("Account").FirstOrDefault(a => string.Equals((string)a.Attribute("login"), login, StringComparison.OrdinalIgnoreCase));
            if (account == null || string.IsNullOrEmpty(password) || (string)account.Attribute("password") != password)
            {
                throw new SOSException("The login or the password is wrong.");
            }
            return account;
        }

        private static SecurityType SecurityTypeOf(XElement account)
        {
            return (SecurityType)Enum.Parse(typeof(SecurityType), (string)account.Attribute("securityType") ?? "Standard");
        }
    }
}
