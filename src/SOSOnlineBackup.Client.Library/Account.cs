/*
 * Defines the user account, its service calls and the files in which accounts and backup sets are
 * stored. Account is XML-serialized with its password replaced by a DPAPI-protected form. Service
 * calls pass Bootstraper.ServiceAddress with the account's login and password. Both repositories
 * keep one XML file per login, and per backup option for backup sets, in Bootstraper.DataFolder,
 * which they read on every call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using SOS.Client.Core.Secure;
using SOS.Contracts.Infiniscale.DataContracts.UserAccount;
using SOSOnlineBackup.Client.Library.Core.User;

namespace SOSOnlineBackup.Client.Library.Core.User
{
    public class Account
    {
        public string Login { get; set; }

        /// <summary>
        /// Kept out of the XML; PasswordProtected carries it instead.
        /// </summary>
        [XmlIgnore]
        public string Password { get; set; }

        /// <summary>
        /// The password as stored: protected for the current user.
        /// </summary>
        public string PasswordProtected
        {
            // Empty and null both give null, and XmlSerializer writes no element for a null
            // string.
            get { return string.IsNullOrEmpty(Password) ? null : ProtectString.Protect(Password); }
            // A file protected by another user or on another computer makes Unprotect throw, so
            // loading that account fails.
            set { Password = string.IsNullOrEmpty(value) ? null : ProtectString.Unprotect(value); }
        }

        /// <summary>
        /// Holds the passphrase protected for the current user, as ChangeAccountType stores it.
        /// </summary>
        public string PassPhraseEncrypted { get; set; }

        public bool IsEasyBackupAvailable { get; set; }

        /// <summary>
        /// True when the account was not stored on this computer at sign-in.
        /// </summary>
        [XmlIgnore]
        public bool IsFirstAppLaunch { get; set; }

        public EasyBackupState EasyBackupState { get; set; }

        public SecurityType SecurityType { get; set; }

        public bool AlreadyAskedToChangeAccount { get; set; }

        [XmlIgnore]
        public BackupServer BackupServer
        {
            // Each read creates a new BackupServer bound to this account.
            get { return new BackupServer(this); }
        }

        /// <summary>
        /// Has the online service check the passphrase; a wrong one throws SOSException.
        /// </summary>
        public void VerifyPassphrase(string passPhraseEncrypted)
        {
            // Takes the stored, protected form and unprotects it before sending it.
            OnlineBackupService.VerifyPassphrase(Bootstraper.ServiceAddress, Login, Password, ProtectString.Unprotect(passPhraseEncrypted));
        }

        public void ChangeAccountType(SecurityType securityType, string passPhrase)
        {
            OnlineBackupService.ChangeAccountType(Bootstraper.ServiceAddress, Login, Password, securityType, passPhrase);
            // The local fields change only after the service call returns; if the call throws,
            // they keep their old values.
            SecurityType = securityType;
            // An empty or null passphrase is stored as null.
            PassPhraseEncrypted = string.IsNullOrEmpty(passPhrase) ? null : ProtectString.Protect(passPhrase);
        }
    }

    public class BackupServer
    {
        private readonly Account _account;

        public BackupServer(Account account)
        {
            _account = account;
        }

        public bool HasBackedUpFiles(WebExecutor executor)
        {
            // Cancellation is checked only once, before the call.
            executor.CancellationToken.ThrowIfCancellationRequested();
            return OnlineBackupService.HasBackedUpFiles(Bootstraper.ServiceAddress, _account.Login, _account.Password);
        }
    }

    public class WebExecutor
    {
        public CancellationToken CancellationToken { get; private set; }

        public static explicit operator WebExecutor(CancellationToken cancellationToken)
        {
            // Allows writing (WebExecutor)token to wrap a cancellation token.
            return new WebExecutor { CancellationToken = cancellationToken };
        }
    }
}

namespace SOSOnlineBackup.Client.Library.Repositories
{
    public enum BackupOption
    {
        Standard,
        Pmu
    }

    /// <summary>
    /// The accounts signed in on this computer, an XML file each in the data folder.
    /// </summary>
    public class AccountRepository
    {
        /// <summary>
        /// Built once and shared, since creating an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(Account));

        public Account Load(string login)
        {
            var path = PathOf(login);
            // A login with no file gives null rather than an exception.
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (Account)_serializer.Deserialize(stream);
            }
        }

        public void Save(Account account)
        {
            // File.Create replaces any earlier file for the same login.
            using (var stream = File.Create(PathOf(account.Login)))
            {
                _serializer.Serialize(stream, account);
            }
        }

        private static string PathOf(string login)
        {
            // For example, login "user1" maps to "user1.account.xml" in the data folder.
            return Path.Combine(Bootstraper.DataFolder, login + ".account.xml");
        }
    }

    /// <summary>
    /// The folders each account backs up, an XML file for each backup option in the data folder.
    /// </summary>
    public class BackupsetRepository
    {
        public bool HasBackupset(string login, BackupOption option)
        {
            return File.Exists(PathOf(login, option));
        }

        public IList<string> Load(string login, BackupOption option)
        {
            // For each Folder element, its text becomes one entry in the list; if no file exists,
            // an empty list is returned.
            return HasBackupset(login, option) ? XElement.Load(PathOf(login, option)).Elements("Folder").Select(e => e.Value).ToList() : new List<string>();
        }

        public void Save(string login, BackupOption option, IEnumerable<string> folders)
        {
            new XElement("Backupset", folders.Select(f => new XElement("Folder", f))).Save(PathOf(login, option));
        }

        private static string PathOf(string login, BackupOption option)
        {
            // The option's enum name goes into the file name, for example
            // "user1.Pmu.backupset.xml".
            return Path.Combine(Bootstraper.DataFolder, login + "." + option + ".backupset.xml");
        }
    }
}
