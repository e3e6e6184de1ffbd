/*
 * Entry point that first checks for the two updater command modes. Otherwise it uses a named mutex
 * so that only one copy runs. A later copy sets a named auto-reset event to wake the first copy
 * and exits with 0. The first copy publishes that event through ActivationSignal, runs the
 * Workbench form, and launches any update plan once the form has closed.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace BriveNix {
internal static class Program {
    private const string InstanceMutexName = @"Local\OBROVIA.Workbench.SingleInstance";
    private const string ActivateEventName = @"Local\OBROVIA.Workbench.Activate";
    internal static EventWaitHandle ActivationSignal { get; private set; }
    [STAThread] public static int Main(string[] args) {
        // The updater modes match only on an exact argument count and run before the
        // single-instance check.
        if (args.Length == 2 && args[0] == "--update-probe") return UpdateInstaller.ProbeVersion(args[1]);
        if (args.Length == 6 && args[0] == "--apply-update") return UpdateInstaller.Apply(args);
        // first is true only for the process that created the mutex and so owns it.
        bool first; using (Mutex instance = new Mutex(true, InstanceMutexName, out first)) {
            if (!first || !SessionHandles.Claim(InstanceMutexName)) { SignalExistingInstance(); return 0; }
            using (EventWaitHandle activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName)) {
                ActivationSignal = activation;
                try { return RunMain(args); }
                finally { ActivationSignal = null; instance.ReleaseMutex(); } } } }

    private static void SignalExistingInstance() {
        // Retries 20 times with 50 ms pauses, so up to about one second, covering the gap after
        // the first copy takes the mutex but before it creates the event.
        if (SessionHandles.Needed) { SessionHandles.Signal(InstanceMutexName); return; }
        for (int attempt = 0; attempt < 20; attempt++) {
            try { using (EventWaitHandle activation = EventWaitHandle.OpenExisting(ActivateEventName)) activation.Set(); return; }
            catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(50); }
            catch (UnauthorizedAccessException) { return; } } }

    private static int RunMain(string[] args) {
        ExtendedImageCodecs.Load();
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        UpdatePlan plan;
        bool startHidden = Array.Exists(args, argument => string.Equals(argument, "--hidden", StringComparison.OrdinalIgnoreCase));
        // The first argument not starting with "--" picks the initial page; Array.Find gives null
        // when there is none.
        string initialPage = Array.Find(args, argument => !argument.StartsWith("--", StringComparison.Ordinal));
        using (Workbench form = new Workbench(initialPage, null, null, null, startHidden)) {
            Application.Run(form);
            // The plan is read inside the using block, before the form is disposed.
            plan = form.UpdateAfterExit; }
        if (plan != null) {
            try { UpdateInstaller.Launch(Application.ExecutablePath, plan); }
            catch (Exception error) { MessageBox.Show("无法启动更新：" + error.Message, "工作台更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        return 0; } }

}
