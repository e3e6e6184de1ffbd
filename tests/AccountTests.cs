using System;
using System.Net;
using System.Threading;
using Xunit;

namespace BriveNix.Tests
{
    // Runs against stubs/site.py, which .ci/run serves on loopback with the user carol made there
    // with the initial password initpass1.
    public class AccountTests
    {
        [Fact]
        public void InitialPasswordIsReplacedThenSignInUnlocksAndAWrongPasswordIsRefused()
        {
            using (var access = new AccountAccess())
            {
                var needsNew = Assert.ThrowsAny<AccountRequestError>(() => access.SignIn("carol", "initpass1", CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal((HttpStatusCode)428, needsNew.Status);
                Assert.False(access.Allowed);
                access.SetInitialPassword("carol", "initpass1", "carol-pass-2", CancellationToken.None).GetAwaiter().GetResult();
                Assert.True(access.Allowed);
                Assert.Equal("carol", access.Profile.username);
                access.SignOut(CancellationToken.None).GetAwaiter().GetResult();
                Assert.False(access.Allowed);
                var refused = Assert.ThrowsAny<AccountRequestError>(() => access.SignIn("carol", "initpass1", CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
                access.SignIn("carol", "carol-pass-2", CancellationToken.None).GetAwaiter().GetResult();
                Assert.True(access.Allowed);
                // The heartbeat holds until the service ends the session.
                access.CheckSession(CancellationToken.None).GetAwaiter().GetResult();
                string site = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site.py");
                using (var expire = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "\"" + site + "\" expire carol") { UseShellExecute = false })) expire.WaitForExit();
                var expired = Assert.ThrowsAny<AccountRequestError>(() => access.CheckSession(CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal(HttpStatusCode.Unauthorized, expired.Status);
            }
        }
    }
}
