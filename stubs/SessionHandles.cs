/*
 * Stand-in for the Windows named mutex and event that keep one copy of the program running. Mono
 * keeps named kernel objects inside one process, so under Mono a locked file in the temp folder
 * holds the instance, and a signal file beside it wakes the first copy. On Windows it does nothing.
 */
using System;
using System.IO;

namespace BriveNix {
internal static class SessionHandles {
    internal static readonly bool Needed = Type.GetType("Mono.Runtime") != null;
    private static FileStream held;
    private static string signalPath;

    private static string PathOf(string name) => Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock");

    // True when this process now holds the instance; a stale signal of an earlier copy is cleared.
    internal static bool Claim(string name) {
        if (!Needed) return true;
        FileStream stream = new FileStream(PathOf(name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { stream.Lock(0, 1); }
        catch (IOException) { stream.Dispose(); return false; }
        held = stream; signalPath = PathOf(name) + ".signal";
        File.Delete(signalPath);
        return true; }

    internal static void Signal(string name) => File.WriteAllText(PathOf(name) + ".signal", DateTime.UtcNow.ToString("o"));

    // True once for each signal a later copy has left since the last call.
    internal static bool Take() {
        if (signalPath == null || !File.Exists(signalPath)) return false;
        File.Delete(signalPath);
        return true; } }
}
