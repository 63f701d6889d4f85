/*
 * Holds small core types: a static flag that mirrors internet availability, credentials, an MFA
 * exception, string and exception helpers, per-user DPAPI string protection, and contract enums.
 * InternetService.IsUp reads true until Init is called; from then on it follows the connection's
 * events.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SOS.Contracts.Infiniscale.DataContracts.Mfa;
using SOSOnlineBackup.Client.Library.Tools.Internet;

namespace SOS.Client.Core.AppServices
{
    public static class InternetService
    {
        /// <summary>
        /// Starts as true, so code running before Init treats the connection as up.
        /// </summary>
        public static bool IsUp { get; private set; } = true;

        /// <summary>
        /// IsUp follows the connection's availability from now on.
        /// </summary>
        public static void Init(SystemInternetConnection connection)
        {
            IsUp = connection.IsAvailable;
            // Each later availability change overwrites the flag.
            connection.AvailabilityChanged += available => IsUp = available;
        }
    }
}

namespace SOS.Client.Core.Domain
{
    public class Credentials
    {
        public string Login { get; set; }

        public string Password { get; set; }
    }
}

namespace SOS.Client.Core.EventBus
{
    public interface IEventBus
    {
    }

    public class EventBus : IEventBus
    {
    }
}

namespace SOS.Client.Core.Exceptions
{
    /// <summary>
    /// Sign-in refused for the account's second factor.
    /// </summary>
    public class MfaAuthException : Exception
    {
        public MfaAuthException(MfaAuthStateEnum authState, string message)
            : base(message)
        {
            // Keeps the service's MFA state alongside the message.
            AuthState = authState;
        }

        public MfaAuthStateEnum AuthState { get; private set; }
    }
}

namespace SOS.Client.Core.Helpers
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string F(this string format, params object[] args)
        {
            // For example, "{0}-{1}".F(1, 2) returns "1-2".
            return string.Format(format, args);
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and its inner ones, a line each.
        /// </summary>
        public static string AllMessages(this Exception exception)
        {
            var messages = new StringBuilder();
            // Walks the chain from outer to inner; for an exception "A" with inner "B" the result
            // is "A", a line break, then "B". TrimEnd removes the last line break, and a null
            // exception gives an empty string.
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.AppendLine(e.Message);
            }
            return messages.ToString().TrimEnd();
        }
    }
}

namespace SOS.Client.Core.Secure
{
    /// <summary>
    /// DPAPI for the current user, as base64.
    /// </summary>
    public static class ProtectString
    {
        public static string Protect(string value)
        {
            // The text is UTF-8 encoded, protected with the current user's scope, and then base64
            // encoded.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string value)
        {
            // Data protected by another Windows user or on another machine cannot be unprotected
            // and throws a CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
    }
}

namespace SOS.Contracts.Infiniscale.DataContracts.Mfa
{
    public enum MfaAuthStateEnum
    {
        Succeeded,
        Failed
    }
}

namespace SOS.Contracts.Infiniscale.DataContracts.UserAccount
{
    public enum SecurityType
    {
        Standard,
        UltraSafe,
        UltraSafeMax
    }

    public enum EasyBackupState
    {
        NotConfigured,
        Configured
    }
}
