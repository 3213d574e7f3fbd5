/*
 * Runs a console installer that checks some preconditions, trusts an embedded certificate and then
 * registers a chain of embedded packages before the main one. Main calls each step in a fixed
 * order and stops at the first failure, printing a message and waiting for a key so the console
 * output stays visible. Each install method writes an embedded resource byte array to a fixed file
 * name in the temp folder and passes that path to the one shared PackageManager, blocking on the
 * asynchronous deployment. The certificate is added to the machine's root store before any package
 * is added. The three dependency packages are installed only when the app installer package is
 * missing, and a second check of that package decides how the main package is installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Management.Deployment;
using Microsoft.Win32;
using MsixInstaller.Properties;
using Version = System.Version;

namespace MsixInstaller;

internal class Program
{
    /// <summary>
    /// Declared by hand with an int provider and a string parameter, so the provider constant and
    /// the store name can be passed directly; CharSet.Auto marshals the string as UTF-16 on
    /// Windows. A zero handle means failure, which ImportCertificate checks.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]

    public static extern nint CertOpenStore(int lpszStoreProvider,
        int dwMsgAndCertEncodingType,
        nint hCryptProv,
        int dwFlags,
        string pvPara);

    /// <summary>
    /// One instance is shared by every lookup and install below; it is created when the type is
    /// first initialised.
    /// </summary>
    private static readonly PackageManager packageManager = new();

    private static void Main(string[] args)
    {
        Console.WriteLine("Checking for HMI Panel Image Updater running...\n") ;
        // A matching process blocks the whole install; see CheckHmiPiuRunning for what counts as a
        // match.
        if (CheckHmiPiuRunning())
        {
            Console.WriteLine("HMI Panel Image Updater is already running, please close it before continuing\n");
            Console.ReadKey();
            return;
        }

        Console.WriteLine("Checking for previous version...\n");
        // Any installed package with this exact name stops the install, whatever its version.
        if (IsPreviousVersionInstalled("hmi-panel-images-updater"))
        {
            Console.WriteLine("Previous version is already installed. Please uninstall and try again\n");
            Console.ReadKey();
            return;
        }
        Console.WriteLine("Checking for TIA Portal installation...\n");
        if (!CheckTiaPortalInstalled())
        {
            Console.WriteLine("TIA Portal V16 or later not installed\n");
            Console.ReadKey();
            return;
        }

        Console.WriteLine("Importing certificate...\n");
        // The certificate goes in before any package is added, and a failure here stops everything
        // after it.
        if (!ImportCertificate())
        {
            Console.WriteLine("Failed to import certificate\n");
            Console.ReadKey();
            return;
        }

        Console.WriteLine("Checking for Microsoft DesktopAppInstaller package...\n");
        // The three installs below run only when the app installer package is absent. Each has its
        // own version check, so a rerun skips whatever is already current.
        if (!IsDesktopAppInstallerInstalled())
        {
            Console.WriteLine("Installing VCLib package...\n");
            if (!InstallVCLibPackage())
            {
                Console.WriteLine("Failed to install VCLib package\n");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Installing Microsoft UI Xaml package...\n");
            if (!InstallUIXamlPackage())
            {
                Console.WriteLine("Failed to install Microsoft UI Xaml package\n");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Installing Microsoft DesktopAppInstaller package...\n");
            if (!InstallDesktopAppInstallerPackage())
            {
                Console.WriteLine("Failed to install DesktopAppInstaller package\n");
                Console.ReadKey();
                return;
            }
        }

        Console.WriteLine("Updating WebView...\n");
        // 117 is the lowest accepted major version of the installed runtime; see UpdateWebview.
        if (!UpdateWebview(117))
        {
            Console.WriteLine("Failed to update WebView\n");
            Console.ReadKey();
            return;
        }

        Console.WriteLine("Installing Windows App Runtime...\n");
        // Runs whether or not the dependency branch above was taken.
        if (!InstallWindowsAppRuntime())
        {
            Console.WriteLine("Failed to install Windows App Runtime\n");
            Console.ReadKey();
            return;
        }
        Console.WriteLine("Checking for App Installer...\n");
        // Checked again because the branch above may have just installed the package; the result
        // chooses between opening the file through the shell and registering it directly.
        if (IsDesktopAppInstallerInstalled())
        {
            Console.WriteLine("Installing package with App Installer...\n");
            // With true, success only means the shell was asked to open the file, not that the
            // install finished.
            if (!InstallPackage(true))
            {
                Console.WriteLine("Failed to install package\n");
                Console.ReadKey();
                return;
            }
        }
        else
        {
            Console.WriteLine("Installing package without App Installer...\n");
            if (!InstallPackage(false))
            {
                Console.WriteLine("Failed to install package\n");
                Console.ReadKey();
                return;
            }
        }        
    }

    /// <summary>
    /// Returns true if a package with this exact name is already at or above the desired version,
    /// otherwise writes the embedded bundle to temp and registers it. Any exception is printed and
    /// turns into false.
    /// </summary>
    private static bool InstallWindowsAppRuntime()
    {
        try
        {
            string packageName = "Microsoft.WindowsAppRuntime.1.4";
            var desiredVersion = new Version("4000.1136.2333.0");

            // Check if the package is already installed with the correct version
            var installedPackages = packageManager.FindPackages();
            // Package names are matched exactly, so a different minor line such as a ".1.5" name is
            // not recognised here.
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    // PackageVersion is turned into System.Version so the >= comparison orders all
                    // four parts, e.g. 4000.1136.2333.0 against 4000.1136.2333.0 counts as
                    // installed.
                    var installedVersion = new Version(package.Id.Version.Major,package.Id.Version.Minor,package.Id.Version.Build,package.Id.Version.Revision);
                    if (installedVersion >= desiredVersion)
                    {
                        Console.WriteLine($"Windows App Runtime package is already installed with version {installedVersion}. No need to install.");
                        return true;
                    }
                    else
                    {
                        // An older match only prints; the loop goes on, and after it the bundle is
                        // installed.
                        Console.WriteLine($"Windows App Runtime package is installed with an older version {installedVersion}. Updating to version {desiredVersion}.");
                    }
                }
            }
            // The same file name is used on every run, and File.Create overwrites any earlier
            // copy.
            var filePath = Path.Combine(Path.GetTempPath(), "Microsoft.WindowsAppRuntime.msixbundle");

            var data = Resources.WindowsAppRuntime;
            // A missing or empty resource stops here, before any file is written.
            if (data == null || data.Length == 0)
            {
                Console.WriteLine("Windows App Runtime package data not found.");
                return false;
            }
            var fileStream = File.Create(filePath);
            fileStream.Write(data);
            fileStream.Close();

            // Blocks on the deployment; IsRegistered is the only success signal, so a failed
            // deployment without an exception still returns false.
            var response = packageManager.AddPackageAsync(new Uri(filePath), null, DeploymentOptions.None).GetAwaiter().GetResult();
            return response.IsRegistered;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;            
        }
    }

    /// <summary>
    /// Looks for processes named HmiPiu and counts one only if its main module path contains
    /// WindowsApps, the folder packaged apps run from, so a copy started from elsewhere does not
    /// block the install.
    /// </summary>
    private static bool CheckHmiPiuRunning()
    {
        try
        {
            var piuProcesses = Process.GetProcessesByName("HmiPiu");
            if (piuProcesses.Length == 0)
                return false;

            foreach (var process in piuProcesses)
            {
                // Reading MainModule can throw for some processes; the catch then returns false
                // for the whole check, even if a later process would have matched.
                var mainModule = process.MainModule;
                if (mainModule != null && mainModule.FileName.Contains("WindowsApps"))
                    return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
    /// <summary>
    /// Returns true when the registry lists at least one product key of the expected form with a
    /// version of 16 or higher; a missing key or any exception gives false.
    /// </summary>
    private static bool CheckTiaPortalInstalled()
    {
        try
        {
            using var registryKey =
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\Automation\\_InstalledSW", false);

            if (registryKey == null)
                return false;

            // Example: "TIAP16" has length 6, its last two characters parse to 16, and it counts;
            // "TIAP15" is dropped by the filter. A six-character name with non-digit endings makes
            // uint.Parse throw, which the catch turns into false.
            var count = registryKey.GetSubKeyNames()
                .Where(subKey => subKey.StartsWith("TIAP") && subKey.Length == 6)
                .Select(subKey => uint.Parse(subKey.Substring(subKey.Length - 2))).Where(version => version >= 16)
                .Count();

            return count != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the embedded main package to temp, then either hands it to the shell or registers it
    /// through the PackageManager, depending on the flag.
    /// </summary>
    private static bool InstallPackage(bool useAppInstaller)
    {
        try
        {
            var data = Resources.Package;
            // Fixed file name, overwritten on each run.
            var filePath = Path.Join(Path.GetTempPath(), "LpiUpdater_2.0.0.0_x64.msix");

            var fileStream = File.Create(filePath);
            fileStream.Write(data);
            fileStream.Close();

            if (useAppInstaller)
            {
                // UseShellExecute lets the system's handler for the file type open it. The method
                // returns at once, so the result of that install is not seen here.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                return true;
            }

            // The direct path is used when no app installer package was found after the dependency
            // steps.
            var response = packageManager.AddPackageAsync(new Uri(filePath), null, DeploymentOptions.None).GetAwaiter().GetResult();
            if (response.IsRegistered) Console.WriteLine("Installation is successful...\n");
            return response.IsRegistered;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the installed runtime's major version is already at least the given value;
    /// otherwise it runs the updater executable found in the registry and waits for it. Exceptions
    /// from the registry or process calls are not caught here.
    /// </summary>
    private static bool UpdateWebview(uint major)
    {
        // The 32-bit registry view holds the EdgeUpdate client entry for the same app id that is
        // passed to the updater below. If the key or the "pv" value is missing, or "pv" is no dotted
        // version (such as an empty one), the method reports failure rather than installing.
        var edgeClient = Registry.LocalMachine.OpenSubKey(
            "SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
        if (edgeClient == null)
            return false;

        var pv = (string?)edgeClient.GetValue("pv");
        edgeClient.Dispose();
        // TryParse returns false for null, so a missing "pv" value also ends here.
        if (!Version.TryParse(pv, out var version))
            return false;

        // Example: with major 117, "116.0.1938.81" has Major 116 and goes on to update, while
        // "117.0.2045.31" returns true at once.
        if (version.Major >= major)
            return true;
        
        // The parent key holds the path of the updater executable that is run below.
        edgeClient = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate");
        if (edgeClient == null)
            return false;

        var edgeUpdatePath = (string?)edgeClient.GetValue("path");
        edgeClient.Dispose();

        if (edgeUpdatePath == null)
            return false;
        // A path that is set but points to no file is treated as failure, not as a launch error.
        if (!File.Exists(edgeUpdatePath))
            return false;

        // The argument array form passes each element as a separate argument, so the '&' in the
        // second one is not split by a shell. The call then blocks until the updater exits, and
        // only an exit code of 0 counts as success.
        var process = Process.Start(new ProcessStartInfo(edgeUpdatePath,
            new[]
            {
                "/install",
                "appguid={F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}&appname=Microsoft%20Edge%20WebView2%20Runtime&needsadmin=True"
            })
        {
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            CreateNoWindow = false
        });
        // Process.Start can return null instead of a process, which is reported as failure.
        if (process == null)
            return false;
        // Blocks Main until the updater finishes, so the next step always sees the updated state.
        process.WaitForExit();

        return process.ExitCode == 0;
    }

    /// <summary>
    /// Parses the embedded certificate bytes into a certificate context, opens the local machine
    /// root store through the hand-declared CertOpenStore, adds the context and closes the store.
    /// </summary>
    private static unsafe bool ImportCertificate()
    {
        // The byte array converts to a ReadOnlySpan, and that overload pins it while the native
        // call reads it.
        var cert =
            Windows.Win32.PInvoke.CertCreateCertificateContext(
                Windows.Win32.Security.Cryptography.CERT_QUERY_ENCODING_TYPE.X509_ASN_ENCODING, Resources.Certificate);
        // A null context means the bytes could not be parsed as an X.509 certificate.
        if (cert == null)
            return false;

        const int certStoreProvSystem = 10;
        const int certStoreLocalMachine = 0x00020000;

        var hStore = CertOpenStore(certStoreProvSystem, 0, 0, certStoreLocalMachine, "ROOT");
        if (hStore == IntPtr.Zero) return false;
        // Wraps the raw handle in the struct the generated signatures expect.
        var handle = new Windows.Win32.Security.Cryptography.HCERTSTORE(hStore.ToPointer());

        // BOOL converts to bool as nonzero, so any nonzero native result means success.
        var result = Windows.Win32.PInvoke.CertAddCertificateContextToStore(handle, cert, 3, null);

        // The store is closed whether or not the add succeeded, and always before returning.
        Windows.Win32.PInvoke.CertCloseStore(handle, 0);

        return result;
    }

    /// <summary>
    /// Returns true on the first package whose name matches exactly. An exception is printed and
    /// the method returns false, so Main carries on as if no earlier version existed.
    /// </summary>
    private static bool IsPreviousVersionInstalled(string packageName)
    {
        try
        {
            var installedPackages = packageManager.FindPackages();
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    Console.WriteLine("Previous version found: " + package.Id.FullName);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error checking for previous version: " + ex.Message);
        }

        return false;
    }
    /// <summary>
    /// Any installed version counts as present. An exception is reported as "not found" and gives
    /// false, which sends Main into the dependency installs.
    /// </summary>
    private static bool IsDesktopAppInstallerInstalled()
    {
        try
        {
            var packageName = "Microsoft.DesktopAppInstaller";

            var installedPackages = packageManager.FindPackages();
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    var installedVersion = new Version(package.Id.Version.Major,package.Id.Version.Minor,package.Id.Version.Build,package.Id.Version.Revision);
                    Console.WriteLine($"Desktop App Installer package is installed with version {installedVersion}...\n");
                    return true;
                }
            }
        }
        catch (Exception)
        {
            Console.WriteLine("Desktop App Installer package is not found.\n");
        }

        return false;
    }
    /// <summary>
    /// Same pattern as the other install methods: an exact name match at or above the desired
    /// version skips the install; otherwise the embedded appx is written to temp and registered.
    /// </summary>
    private static bool InstallVCLibPackage()
    {
        try
        {
            var packageName = "Microsoft.VCLibs.140.00";
            var desiredVersion = new Version("14.0.33728.0");

            // Check if the package is already installed with the correct version
            var installedPackages = packageManager.FindPackages();
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    var installedVersion = new Version(package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision);
                    // An older version is neither reported nor removed; the method goes on to
                    // register the embedded copy.
                    if (installedVersion >= desiredVersion)
                    {
                        Console.WriteLine($"VCLib package is already installed with version {installedVersion}. No need to install...\n");
                        return true;
                    }
                }
            }

            var filePath = Path.Combine(Path.GetTempPath(), "Microsoft.VCLibs.x64.14.00.Desktop.appx");
            var data = Resources.MicrosoftVCLib;
            if (data == null || data.Length == 0)
            {
                Console.WriteLine("VCLib package data not found.");
                return false;
            }
            var fileStream = File.Create(filePath);
            fileStream.Write(data);
            fileStream.Close();

            var response = packageManager.AddPackageAsync(new Uri(filePath), null, DeploymentOptions.None).GetAwaiter().GetResult();
            return response.IsRegistered;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;            
        }
    }

    /// <summary>
    /// Same check-then-install pattern with its own package name, version floor and temp file name.
    /// </summary>
    private static bool InstallUIXamlPackage()
    {
        try
        {
            var packageName = "Microsoft.UI.Xaml.2.8";
            var desiredVersion = new Version("8.2501.31001.0");

            // Check if the package is already installed with the correct version
            var installedPackages = packageManager.FindPackages();
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    // Example: an installed 8.2310.30001.0 is below 8.2501.31001.0, so the
                    // embedded appx is installed.
                    var installedVersion = new Version(package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision);
                    if (installedVersion >= desiredVersion)
                    {
                        Console.WriteLine($"UI Xaml package is already installed with version {installedVersion}. No need to install...\n");
                        return true;
                    }
                }
            }

            var filePath = Path.Combine(Path.GetTempPath(), "Microsoft.UI.Xaml.2.8.x64.appx");
            var data = Resources.MicrosoftUIXaml;
            if (data == null || data.Length == 0)
            {
                Console.WriteLine("UI Xaml package data not found.");
                return false;
            }
            var fileStream = File.Create(filePath);
            fileStream.Write(data);
            fileStream.Close();

            var response = packageManager.AddPackageAsync(new Uri(filePath), null, DeploymentOptions.None).GetAwaiter().GetResult();
            return response.IsRegistered;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;            
        }
    }

    /// <summary>
    /// Main calls this only after IsDesktopAppInstallerInstalled returned false, and after the two
    /// dependency packages above were registered or found current.
    /// </summary>
    private static bool InstallDesktopAppInstallerPackage()
    {
        try
        {
            var packageName = "Microsoft.DesktopAppInstaller";
            var desiredVersion = new Version("2024.1108.1842.0");

            // Check if the package is already installed with the correct version
            var installedPackages = packageManager.FindPackages();
            foreach (var package in installedPackages)
            {
                if (package.Id.Name == packageName)
                {
                    var installedVersion = new Version(package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision);
                    if (installedVersion >= desiredVersion)
                    {
                        Console.WriteLine($"Desktop App Installer package is already installed with version {installedVersion}. No need to install...\n");
                        return true;
                    }
                }
            }

            // The file name carries the same suffix as the bundle's usual name; only the extension
            // matters for registration here, since the path is passed as a file URI.
            var filePath = Path.Combine(Path.GetTempPath(), "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle");
            var data = Resources.MicrosoftDesktopAppInstaller;
            if (data == null || data.Length == 0)
            {
                Console.WriteLine("Desktop App Installer package data not found.");
                return false;
            }
            var fileStream = File.Create(filePath);
            fileStream.Write(data);
            fileStream.Close();
            var response = packageManager.AddPackageAsync(new Uri(filePath), null, DeploymentOptions.None).GetAwaiter().GetResult();
            return response.IsRegistered;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;            
        }
    }
}
