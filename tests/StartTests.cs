/*
 * Launches the built program as separate processes under mono from the test output directory and
 * checks how it exits: a second start hands over to a copy already running and leaves it running,
 * and the update probe reports a version match through its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BriveNix.Tests
{
    public class StartTests
    {
        static Process Start(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriveNix.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        }

        [Fact]
        public void SecondStartHandsOverToTheRunningCopyAndExits()
        {
            using (Process first = Start("--hidden"))
            {
                try
                {
                    // The six-second wait gives the first copy time to start before the second
                    // looks for it; the finally kills it so no process outlives the test.
                    Thread.Sleep(6000);
                    Assert.False(first.HasExited);
                    using (Process second = Start(""))
                    {
                        Assert.True(second.WaitForExit(30000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    Assert.False(first.HasExited);
                }
                finally { if (!first.HasExited) first.Kill(); }
            }
        }
    
        [Fact]
        public void UpdateProbeAnswersWhetherTheBuildIsThatVersion()
        {
            foreach (var probe in new[] { Tuple.Create("1.0.0.0", true), Tuple.Create("1.1.0.0", false) })
                using (Process run = Start("--update-probe " + probe.Item1))
                {
                    Assert.True(run.WaitForExit(30000));
                    Assert.Equal(probe.Item2, run.ExitCode == 0);
                }
        }
    }
}
