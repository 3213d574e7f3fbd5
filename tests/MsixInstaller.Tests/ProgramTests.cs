using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MsixInstaller.Properties;
using Xunit;

namespace MsixInstaller.Tests;

// Each test runs Program's own steps against a fresh stand-in machine folder, $STUB_ROOT.
public sealed class ProgramTests : IDisposable
{
    private const string InstalledSoftware = @"SOFTWARE\Siemens\Automation\_InstalledSW";
    private const string EdgeUpdate = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate";
    private const string WebView2Client = EdgeUpdate + @"\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    private readonly string root = Directory.CreateTempSubdirectory("stub-root").FullName;
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;

    public ProgramTests()
    {
        SetStubRoot(root);
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(root, true);
    }

    [Fact]
    public void AppRunningFromWindowsAppsRefusesAndTheSameNameElsewhereDoesNot()
    {
        // Copies /bin/sleep under the name HmiPiu, so a process of that name runs for 30 seconds
        // from a chosen folder; only its path differs between the two runs.
        Process Start(string folder)
        {
            var file = Path.Combine(root, folder, "HmiPiu");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Copy("/bin/sleep", file);
            return Process.Start(file, "30");
        }

        var elsewhere = Start("Programs");
        var packaged = default(Process);
        try
        {
            Assert.False(Step("CheckHmiPiuRunning"));
            packaged = Start("WindowsApps");
            Assert.True(Step("CheckHmiPiuRunning"));
        }
        finally
        {
            // Killed in finally so a failed assertion leaves no sleeping processes behind.
            elsewhere.Kill();
            packaged?.Kill();
        }
    }

    [Fact]
    public void AnyRegisteredVersionOfTheAppIsNamedAndRefuses()
    {
        Register("hmi-panel-images-updater_1.0.0.0_x64");
        Assert.True(Step("IsPreviousVersionInstalled", "hmi-panel-images-updater"));
        // Any registered version counts, and its full name must show up in the output.
        Assert.Contains("hmi-panel-images-updater_1.0.0.0_x64", output.ToString());
    }

    [Fact]
    public void SuiteV16IsRequired()
    {
        Assert.False(Step("CheckTiaPortalInstalled"));
        Key(InstalledSoftware + @"\TIAP16");
        Assert.True(Step("CheckTiaPortalInstalled"));
    }

    [Fact]
    public void SuiteKeysBelowV16OrNotOfSixCharactersAreNotEnough()
    {
        Key(InstalledSoftware + @"\TIAP15");
        // "TIAP160" has seven characters, so it does not count as a V16 key either.
        Key(InstalledSoftware + @"\TIAP160");
        Assert.False(Step("CheckTiaPortalInstalled"));
    }

    [Fact]
    public void CertificateLandsInTheRootStoreAndASecondImportReplacesIt()
    {
        Assert.True(Step("ImportCertificate"));
        // The second call must still succeed, and the single file that remains shows it replaced
        // the first rather than adding a second one.
        Assert.True(Step("ImportCertificate"));
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(root, "certificates", "ROOT")));
        Assert.Equal(Resources.Certificate, File.ReadAllBytes(stored));
    }

    [Fact]
    public void CertificateImportFailsWhenTheStoreCannotBeOpened()
    {
        // Unsets STUB_ROOT, and the test expects the certificate step to report failure.
        SetStubRoot(null);
        Assert.False(Step("ImportCertificate"));
    }

    [Fact]
    public void PrerequisitesAreInstalledWhenAppInstallerIsMissing()
    {
        Assert.False(Step("IsDesktopAppInstallerInstalled"));
        Assert.True(Step("InstallVCLibPackage"));
        Assert.True(Step("InstallUIXamlPackage"));
        Assert.True(Step("InstallDesktopAppInstallerPackage"));
        Assert.Equal(new[]
        {
            "Microsoft.DesktopAppInstaller_2024.1108.1842.0_neutral",
            "Microsoft.UI.Xaml.2.8_8.2501.31001.0_x64",
            "Microsoft.VCLibs.140.00_14.0.33728.0_x64",
        }, Registered());
        Assert.True(Step("IsDesktopAppInstallerInstalled"));
    }

    [Fact]
    public void AnEqualRegisteredVersionSkipsAnInstallAndAnOlderOneIsInstalledOver()
    {
        Register("Microsoft.VCLibs.140.00_14.0.33728.0_x64");
        Register("Microsoft.UI.Xaml.2.8_8.2501.30000.0_x64");
        Assert.True(Step("InstallVCLibPackage"));
        Assert.True(Step("InstallUIXamlPackage"));
        Assert.Equal(new[] { "Microsoft.UI.Xaml.2.8_8.2501.31001.0_x64", "Microsoft.VCLibs.140.00_14.0.33728.0_x64" }, Registered());
        // The package file left by Register is empty, so a length of 0 shows the equal VCLibs
        // version was never copied over, while the older UI.Xaml file was replaced.
        Assert.Equal(0, new FileInfo(Path.Combine(root, "packages", "Microsoft.VCLibs.140.00_14.0.33728.0_x64")).Length);
    }

    [Fact]
    public void WebView2Below117RunsTheEdgeUpdater()
    {
        var updater = Updater();
        Key(WebView2Client, ("pv", "116.0.1938.81"));
        Key(EdgeUpdate, ("path", updater));
        // The version ceiling is passed as a uint because the reflective call needs the exact
        // parameter type. The updater writes its arguments only after a second, so this check
        // passes only if the step waits for it to exit.
        Assert.True(Step("UpdateWebview", 117u));
        Assert.Equal(new[]
        {
            "/install",
            "appguid={F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}&appname=Microsoft%20Edge%20WebView2%20Runtime&needsadmin=True",
        }, File.ReadAllLines(updater + ".args"));
    }

    [Fact]
    public void WebView2At117OrAboveIsLeftAloneAndAMissingKeyOrUpdaterFails()
    {
        // With no WebView2 or EdgeUpdate keys yet, the step fails.
        Assert.False(Step("UpdateWebview", 117u));
        var updater = Updater();
        Key(WebView2Client, ("pv", "117.0.2045.31"));
        Key(EdgeUpdate, ("path", updater));
        Assert.True(Step("UpdateWebview", 117u));
        Assert.False(File.Exists(updater + ".args"));
        // Back below 117 but with the updater file gone, the step has nothing to run and must
        // fail.
        Key(WebView2Client, ("pv", "116.0.1938.81"));
        File.Delete(updater);
        Assert.False(Step("UpdateWebview", 117u));
    }

    [Fact]
    public void WindowsAppRuntimeIsInstalledOverAnOlderOne()
    {
        Register("Microsoft.WindowsAppRuntime.1.4_4000.1082.2259.0_x64");
        Assert.True(Step("InstallWindowsAppRuntime"));
        Assert.Equal(new[] { "Microsoft.WindowsAppRuntime.1.4_4000.1136.2333.0_neutral" }, Registered());
    }

    [Fact]
    public void AppPackageIsRegisteredDirectlyWithoutAppInstaller()
    {
        Assert.True(Step("InstallPackage", false));
        Assert.Equal(new[] { "hmi-panel-images-updater_2.0.0.0_x64" }, Registered());
        Assert.Contains("Installation is successful...", output.ToString());
    }

    [Fact]
    public void AppPackageIsHandedToAppInstaller()
    {
        // The stubs folder goes on PATH just for this call; the package bytes must end up in the
        // temp folder under that file name.
        WithStubsOnPath(() => Assert.True(Step("InstallPackage", true)));
        Assert.Equal(Resources.Package, File.ReadAllBytes(Path.Join(Path.GetTempPath(), "LpiUpdater_2.0.0.0_x64.msix")));
    }

    [Fact]
    public void MainPreparesTheMachineAndHandsTheAppPackageToAppInstaller()
    {
        Key(InstalledSoftware + @"\TIAP16");
        Key(WebView2Client, ("pv", "118.0.2088.46"));
        // The suite key and WebView2 at 118 satisfy the checks, so Main goes on to install. Its
        // own package is handed to App Installer, which is why only the four prerequisites appear
        // as registered.
        WithStubsOnPath(() => Call("Main", (object)Array.Empty<string>()));
        Assert.Equal(new[]
        {
            "Microsoft.DesktopAppInstaller_2024.1108.1842.0_neutral",
            "Microsoft.UI.Xaml.2.8_8.2501.31001.0_x64",
            "Microsoft.VCLibs.140.00_14.0.33728.0_x64",
            "Microsoft.WindowsAppRuntime.1.4_4000.1136.2333.0_neutral",
        }, Registered());
        Assert.Single(Directory.GetFiles(Path.Combine(root, "certificates", "ROOT")));
        Assert.Contains("Installing package with App Installer...", output.ToString());
    }

    /// <summary>
    /// Finds only non-public static methods. An exception thrown inside a step reaches the test
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(string step, params object[] args) =>
        typeof(Program).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static bool Step(string step, params object[] args) => (bool)Call(step, args)!;

    // The CRYPT32 stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);

    private static void SetStubRoot(string? value)
    {
        Environment.SetEnvironmentVariable("STUB_ROOT", value);
        // The return code of setenv or unsetenv is discarded.
        _ = value == null ? unsetenv("STUB_ROOT") : setenv("STUB_ROOT", value, 1);
    }

    private static void WithStubsOnPath(Action action)
    {
        var folder = AppContext.BaseDirectory;
        // Climbs from the test output folder through its parents until one holds a "stubs" folder.
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
            folder = Path.GetDirectoryName(folder)!;
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended with ':' as on Unix, so the stubs are found before anything else of the same
        // name; restored in finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + ":" + path);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private void Key(string path, params (string Name, string Value)[] values)
    {
        // Splits on backslashes the same way RegistryKey.OpenSubKey does, so each key part becomes
        // one nested folder.
        var folder = Path.Combine(new[] { root, "registry", "HKEY_LOCAL_MACHINE" }.Concat(path.Split('\\')).ToArray());
        Directory.CreateDirectory(folder);
        foreach (var (name, value) in values)
            File.WriteAllText(Path.Combine(folder, name), value + "\n");
    }

    private void Register(string fullName)
    {
        Directory.CreateDirectory(Path.Combine(root, "packages"));
        // An empty file is enough, because FindPackages reads a package's identity from the file
        // name alone.
        File.WriteAllText(Path.Combine(root, "packages", fullName), "");
    }

    private string[] Registered() =>
        Directory.GetFiles(Path.Combine(root, "packages")).Select(Path.GetFileName).Order().ToArray()!;

    // An updater of the test's own that writes, a second later, the arguments it was given beside itself.
    private string Updater()
    {
        var updater = Path.Combine(root, "MicrosoftEdgeUpdate");
        File.WriteAllText(updater, "#!/bin/sh\nsleep 1\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        // Read and execute for the owner only, which is all the step needs to run it.
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return updater;
    }
}
