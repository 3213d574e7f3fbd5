// Points the program's imports of "CRYPT32.dll" and "Crypt32.dll" at libcrypt32.so, the CRYPT32 stand-in that
// the plain net10.0 target builds from stubs/crypt32.c into its output folder. .NET on Linux looks for an import
// that is searched in System32 alone in its own folder only, under the name as written.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MsixInstaller;

internal static class Crypt32Imports
{
    [ModuleInitializer]
    internal static void Register() =>
        NativeLibrary.SetDllImportResolver(typeof(Crypt32Imports).Assembly, (name, assembly, searchPath) =>
            name.Equals("CRYPT32.dll", StringComparison.OrdinalIgnoreCase)
                ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libcrypt32.so"))
                : IntPtr.Zero);
}
