// Stand-in for the Windows registry (Microsoft.Win32.Registry), built only into the plain net10.0 target.
// HKEY_LOCAL_MACHINE is the folder $STUB_ROOT/registry/HKEY_LOCAL_MACHINE: a key is a folder, a value is a
// file named after it that holds its string.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine =>
        new(Path.Combine(Environment.GetEnvironmentVariable("STUB_ROOT") ?? "", "registry", "HKEY_LOCAL_MACHINE"));
}

public sealed class RegistryKey : IDisposable
{
    private readonly string folder;

    internal RegistryKey(string folder) => this.folder = folder;

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Path.Combine(new[] { folder }.Concat(name.Split('\\')).ToArray());
        return Directory.Exists(path) ? new RegistryKey(path) : null;
    }

    public string[] GetSubKeyNames() =>
        Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray()!;

    public object? GetValue(string name)
    {
        var path = Path.Combine(folder, name);
        if (!File.Exists(path))
            return null;
        var value = File.ReadAllText(path);
        return value.EndsWith('\n') ? value[..^1] : value;
    }

    public void Dispose()
    {
    }
}
