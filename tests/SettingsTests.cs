using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BriveNix.Tests
{
    public class SettingsTests
    {
        static object Call(Workbench bench, string method, params object[] args)
        {
            return typeof(Workbench).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bench, args);
        }

        static WorkbenchSettings Settings(Workbench bench)
        {
            return (WorkbenchSettings)typeof(Workbench).GetField("settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bench);
        }

        [Fact]
        public void SettingsPageChoicesSurviveARestartUntilReset()
        {
            string file = Path.GetTempFileName();
            try
            {
                using (var bench = new Workbench(null, file))
                {
                    Call(bench, "SaveAppearance", Appearance.Dark);
                    Call(bench, "SaveCloseAction", WindowCloseAction.Exit);
                }
                using (var bench = new Workbench(null, file))
                {
                    Assert.Equal(Appearance.Dark, Settings(bench).Appearance);
                    Assert.Equal(WindowCloseAction.Exit, Settings(bench).WindowClose);
                    Call(bench, "RestoreDefaults");
                }
                using (var bench = new Workbench(null, file))
                {
                    Assert.Equal(Appearance.System, Settings(bench).Appearance);
                    Assert.Equal(WindowCloseAction.Ask, Settings(bench).WindowClose);
                }
            }
            finally { File.Delete(file); }
        }
    
        [Fact]
        public void ClosingFollowsTheCloseActionAndTheTrayBringsTheWindowBack()
        {
            string file = Path.GetTempFileName();
            try
            {
                using (var bench = new Workbench(null, file))
                {
                    Call(bench, "SaveCloseAction", WindowCloseAction.Minimize);
                    bench.Show(); Application.DoEvents();
                    bench.Close(); Application.DoEvents();
                    Assert.False(bench.IsDisposed);
                    Assert.False(bench.Visible);
                    Call(bench, "WakeWindow"); Application.DoEvents();
                    Assert.True(bench.Visible);
                    Call(bench, "SaveCloseAction", WindowCloseAction.Exit);
                    bench.Close(); Application.DoEvents();
                    Assert.True(bench.IsDisposed);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
