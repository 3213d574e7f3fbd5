// Stand-in for Windows package deployment (Windows.Management.Deployment.PackageManager), built only into the
// plain net10.0 target. Registered packages are files in $STUB_ROOT/packages, each named by the package's full
// name Name_Version_Architecture; adding a package reads its identity from the manifest inside the package file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment;

public enum DeploymentOptions
{
    None = 0,
}

public sealed class DeploymentResult
{
    internal DeploymentResult(bool isRegistered) => IsRegistered = isRegistered;

    public bool IsRegistered { get; }
}

public sealed class PackageManager
{
    private static string Folder => Path.Combine(Environment.GetEnvironmentVariable("STUB_ROOT") ?? "", "packages");

    public IEnumerable<Package> FindPackages() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(file => new Package(Path.GetFileName(file))) : [];

    // A file that is no package (not a zip, or no manifest) faults the operation, as a failed deployment does.
    public Task<DeploymentResult> AddPackageAsync(Uri packageUri, IEnumerable<Uri>? dependencyPackageUris,
        DeploymentOptions deploymentOptions) => Task.Run(() =>
    {
        XElement identity;
        using (var zip = ZipFile.OpenRead(packageUri.LocalPath))
        {
            var manifest = zip.GetEntry("AppxManifest.xml") ?? zip.GetEntry("AppxMetadata/AppxBundleManifest.xml")
                ?? throw new InvalidDataException($"{packageUri.LocalPath} holds no package manifest.");
            using var stream = manifest.Open();
            identity = XDocument.Load(stream).Descendants().First(element => element.Name.LocalName == "Identity");
        }

        var name = identity.Attribute("Name")!.Value;
        var fullName = $"{name}_{identity.Attribute("Version")!.Value}_{identity.Attribute("ProcessorArchitecture")?.Value ?? "neutral"}";

        // Windows replaces a registered package of the same name, whatever its version.
        Directory.CreateDirectory(Folder);
        foreach (var registered in FindPackages().Where(package => package.Id.Name == name))
            File.Delete(Path.Combine(Folder, registered.Id.FullName));
        File.Copy(packageUri.LocalPath, Path.Combine(Folder, fullName));
        return new DeploymentResult(true);
    });
}
