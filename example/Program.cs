// The library's example: reads an MSIX package (a folder holding its appxManifest.xml, or an .msix)
// with AppxPackageManifest and prints its identity and its applications.
//   dotnet run --project example -- example/SamplePackage
using System;
using Obrotro.VirtApp.Studio.PowerShellManager;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <package folder or .msix>");
    return 2;
}

try
{
    var manifest = new AppxPackageManifest(args[0]);
    Console.WriteLine("{0}, published by {1}, version {2}", manifest.PackageName, manifest.PackagePublisher, manifest.PackageVersion);
    foreach (var application in manifest.GetApplications())
    {
        Console.WriteLine("  {0}: {1} ({2})", application.Key, application.Value, manifest.GetExecutablePath(application.Key));
    }

    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
