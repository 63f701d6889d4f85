/*
 * Drives SStorageArgs with switch texts from StringLookup and checks the flags, the credentials,
 * the session id and the kept command line that the parse yields. Each test builds its own
 * SStorageArgs, but the authorization switch is a static flag on BuildSettings, so the constructor
 * resets it before each test.
 */
using SOSOnlineBackup.Common;
using Xunit;

namespace SStorage.Tests
{
    public class SStorageArgsTests
    {
        public SStorageArgsTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; the flag
            // is only ever turned on, so without the reset it would carry over from one test to
            // the next.
            BuildSettings.SwitchOffRadialPointSdkAuthorization = false;
        }

        [Fact]
        public void EachSwitchSetsItsFlag_AndTheCommandLineIsNotKept()
        {
            var args = new SStorageArgs(new[]
            {
                StringLookup.az(-253694882), StringLookup.az(-253694549), StringLookup.az(-253694540),
                StringLookup.az(-253694584), StringLookup.az(-253694568), StringLookup.az(-253694488)
            });

            Assert.True(args.IsServiceMode());
            Assert.True(args.IsDelayed());
            Assert.True(args.IsSkipUpdate());
            Assert.True(args.IsHidden());
            Assert.True(args.IsRestart());
            Assert.True(args.IsAdminMode());
            // None of the six switches above is the authorization one, so the flag stays as the
            // constructor reset it.
            Assert.False(BuildSettings.SwitchOffRadialPointSdkAuthorization);
            Assert.Null(args.GetCommandLine());
        }

        [Fact]
        public void TheAuthorizationSwitchIsOnlyEverTurnedOn()
        {
            // Built only for its side effect on the static flag.
            new SStorageArgs(new[] { StringLookup.az(-253694475) });
            Assert.True(BuildSettings.SwitchOffRadialPointSdkAuthorization);

            // A later parse without the switch doesn't turn the flag back off.
            var args = new SStorageArgs(new[] { "backup.sbk" });
            Assert.True(BuildSettings.SwitchOffRadialPointSdkAuthorization);
            Assert.Null(args.GetCommandLine());
        }

        [Fact]
        public void CredentialsFollowTheirPrefix_ABarePrefixIsIgnored()
        {
            // The username prefix comes twice, and "anna" is expected, so a later match doesn't
            // replace the first.
            var args = new SStorageArgs(new[] { StringLookup.az(-253694687) + "anna", StringLookup.az(-253694666) + "secret", StringLookup.az(-253694687) + "ben" });
            Assert.Equal("anna", args.GetUsername());
            Assert.Equal("secret", args.GetPassword());
            Assert.True(args.HasCredentials());
            Assert.Null(args.GetCommandLine());

            // A prefix with nothing after it gives no username, and then HasCredentials is false
            // although a password was given.
            args = new SStorageArgs(new[] { StringLookup.az(-253694687), StringLookup.az(-253694666) + "secret" });
            Assert.Null(args.GetUsername());
            Assert.False(args.HasCredentials());
        }

        [Fact]
        public void TheSessionIdStartsAfterFiveCharacters()
        {
            var args = new SStorageArgs(new[] { StringLookup.az(-253694713) + "https://test" });
            // With the stub lookup the prefix is the id's own text, "-253694713", so Substring(5)
            // drops "-2536" and the expected id starts with "94713".
            Assert.Equal(StringLookup.az(-253694713).Substring(5) + "https://test", args.GetSessionId());
            Assert.Null(args.GetCommandLine());
        }

        [Fact]
        public void WithoutSwitchesTheCommandLineIsKeptUpToTheFirstQuote()
        {
            var separator = StringLookup.az(-253694701);
            // " C:\backup.sbk" loses its leading space, "D:\second\"rest" is cut at its quote, and
            // "more" after that quote is dropped, giving "C:\backup.sbk", the separator, then
            // "D:\second".
            Assert.Equal("C:\\backup.sbk" + separator + "D:\\second", new SStorageArgs(new[] { " C:\\backup.sbk", "D:\\second\"rest", "more" }).GetCommandLine());

            // Null arguments give every flag false and no command line.
            var none = new SStorageArgs(null);
            Assert.False(none.IsServiceMode() || none.IsDelayed() || none.HasCredentials());
            Assert.Null(none.GetCommandLine());
        }
    }
}
