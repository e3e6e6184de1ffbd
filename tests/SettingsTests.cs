/*
 * Drives the workbench window through its private members, reached by reflection, to check that
 * settings persist in the file passed to its constructor. Each test makes a fresh temporary file
 * and builds one Workbench after another on it, so a later instance sees only what an earlier one
 * wrote, and the file is deleted at the end. The helpers assume the named non-public member
 * exists; if it does not, the lookup yields null and the call fails with a NullReferenceException
 * rather than a clear message.
 */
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
            // Invoke wraps any exception thrown by the private method in a
            // TargetInvocationException, so a failure inside it surfaces with that outer type.
            return typeof(Workbench).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bench, args);
        }

        static WorkbenchSettings Settings(Workbench bench)
        {
            return (WorkbenchSettings)typeof(Workbench).GetField("settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bench);
        }

        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void SettingsPageChoicesSurviveARestartUntilReset()
        {
            // GetTempFileName creates the file empty, so the first instance has nothing saved to
            // read.
            string file = Path.GetTempFileName();
            try
            {
                using (var bench = new Workbench(null, file))
                {
                    Field<NumericUpDown>(bench, "width").Value = 200;
                    Field<TextBox>(Field<Control>(bench, "pdfPage"), "markText").Text = "DRAFT";
                    Call(bench, "SaveAppearance", Appearance.Dark);
                    Call(bench, "SaveCloseAction", WindowCloseAction.Exit);
                    Call(bench, "SetAutoLogin", true);
                    // An administrator can be put on the test update channel.
                    var page = Field<SettingsPage>(bench, "settingsPage");
                    page.SetUpdateChannel("test", true);
                    Assert.Equal("test", page.SelectedUpdateChannel);
                }
                // A second instance on the same file plays the part of a restart: the choices made
                // through the first must come back from the file.
                using (var bench = new Workbench(null, file))
                {
                    Assert.Equal(Appearance.Dark, Settings(bench).Appearance);
                    Assert.Equal(WindowCloseAction.Exit, Settings(bench).WindowClose);
                    Assert.Equal("DRAFT", Field<TextBox>(Field<Control>(bench, "pdfPage"), "markText").Text);
                    Call(bench, "RestoreDefaults");
                    // Every control bound to a key shows its default again, as after a restart.
                    Assert.Equal(100, Field<NumericUpDown>(bench, "width").Value);
                    Assert.Equal("", Field<TextBox>(Field<Control>(bench, "pdfPage"), "markText").Text);
                }
                // A third instance checks that the reset reached the file and not only the
                // controls: appearance and close action read back as System and Ask.
                using (var bench = new Workbench(null, file))
                {
                    Assert.Equal(Appearance.System, Settings(bench).Appearance);
                    Assert.Equal(WindowCloseAction.Ask, Settings(bench).WindowClose);
                    // The account choices are not among what the reset restores.
                    Assert.True(Settings(bench).AutoLogin);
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
                    // With Minimize, Close must hide the window but keep it alive; DoEvents after
                    // each call lets the queued window messages run before the asserts.
                    Call(bench, "SaveCloseAction", WindowCloseAction.Minimize);
                    bench.Show(); Application.DoEvents();
                    bench.Close(); Application.DoEvents();
                    Assert.False(bench.IsDisposed);
                    Assert.False(bench.Visible);
                    Call(bench, "WakeWindow"); Application.DoEvents();
                    Assert.True(bench.Visible);
                    // After switching to Exit, the same Close call disposes the form.
                    Call(bench, "SaveCloseAction", WindowCloseAction.Exit);
                    bench.Close(); Application.DoEvents();
                    Assert.True(bench.IsDisposed);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
