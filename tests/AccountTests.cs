using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace BriveNix.Tests
{
    // Runs against stubs/site.py, which .ci/run serves on loopback with the user carol made there
    // with the initial password initpass1.
    public class AccountTests
    {
        static void Site(string arguments)
        {
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site.py");
            using (var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "\"" + site + "\" " + arguments) { UseShellExecute = false })) run.WaitForExit();
        }

        [Fact]
        public void SavedCredentialsWithAutoLoginSignInAtStart()
        {
            Site("user dave --password initpass1");
            using (var access = new AccountAccess()) access.SetInitialPassword("dave", "initpass1", "dave-pass-2", CancellationToken.None).GetAwaiter().GetResult();
            // Where the workbench keeps the credentials that 记住密码 saves.
            var saved = new AccountCredentials(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBROVIA", "Workbench"));
            string file = Path.GetTempFileName();
            try
            {
                saved.Save("dave", "dave-pass-2");
                File.WriteAllText(file, "account.auto_login=1\r\n");
                var loop = MessageLoop.Install();
                using (var access = new AccountAccess())
                using (var bench = new Workbench(null, file, null, access))
                {
                    bench.Show();
                    // Signed in, with the tools unlocked.
                    Func<bool> tools = () => (bool)typeof(Workbench).GetProperty("CanUseTools", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(bench);
                    loop.RunUntil(tools);
                    Assert.True(tools());
                    Assert.Equal("dave", access.Profile.username);
                }
            }
            finally { saved.Clear(); File.Delete(file); }
        }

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
                Site("expire carol");
                var expired = Assert.ThrowsAny<AccountRequestError>(() => access.CheckSession(CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal(HttpStatusCode.Unauthorized, expired.Status);
            }
        }
    }
}
