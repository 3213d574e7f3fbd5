// Stand-in for the identity of a registered Windows package (Windows.ApplicationModel.Package), built only into
// the plain net10.0 target; the stand-in PackageManager makes one from a full name Name_Version_Architecture.

namespace Windows.ApplicationModel;

public sealed class Package
{
    internal Package(string fullName) => Id = new PackageId(fullName);

    public PackageId Id { get; }
}

public sealed class PackageId
{
    internal PackageId(string fullName)
    {
        FullName = fullName;
        var parts = fullName.Split('_');
        Name = parts[0];
        var version = System.Version.Parse(parts[1]);
        Version = new PackageVersion
        {
            Major = (ushort)version.Major,
            Minor = (ushort)version.Minor,
            Build = (ushort)version.Build,
            Revision = (ushort)version.Revision,
        };
    }

    public string Name { get; }

    public string FullName { get; }

    public PackageVersion Version { get; }
}

public struct PackageVersion
{
    public ushort Major;
    public ushort Minor;
    public ushort Build;
    public ushort Revision;
}
