namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace BriveNix.Tests
{
    // As in Program.RunMain: ImageMagick loads before any test touches GDI+.
    static class CodecOrder { [System.Runtime.CompilerServices.ModuleInitializer] internal static void Load() { ExtendedImageCodecs.Load(); } }
}
