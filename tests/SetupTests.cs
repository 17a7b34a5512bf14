/*
 * Runs the setup's plan, install and uninstall jobs against a package and user and common data
 * folders built under a fresh temporary root. The constructor lays out the package and writes a
 * package.json that records the add-in dll's hash. Each test creates add-in manifests for the
 * installer to find. Run passes every result through JSON and back, so the assertions read
 * dictionaries and collections. xUnit creates a new instance for each test, so every test gets its
 * own root, and Dispose deletes it.
 */
using System.Collections;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Xml;
using CybeNex.IfcRequirements;
using ModelInput.Setup;

namespace ModelInput.Tests;

/// <summary>
/// Runs the setup's jobs the way Program does, against temporary user-data and common-data roots so
/// that the real profile is never touched.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// An AddInId outside InstallerCore.ids. Entries carrying it must stay untouched throughout.
    /// </summary>
    const string Vendor = "6F1E5C1A-2B3C-4D5E-8F90-A1B2C3D4E5F6";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly string root = Path.Combine(Path.GetTempPath(), "modelinput-setup-" + Guid.NewGuid().ToString("N"));
    string Package => Path.Combine(root, "package");
    string User => Path.Combine(root, "user");
    string Common => Path.Combine(root, "common");
    string Dll => Path.Combine(Package, "revit", "2024", "CybeNex.IfcRequirements.dll");
    string UserAddins => Path.Combine(User, "Autodesk", "Revit", "Addins", "2024");
    string CommonAddins => Path.Combine(Common, "Autodesk", "Revit", "Addins", "2024");
    string Manifest => Path.Combine(UserAddins, "cybeNex.ModelInput.addin");
    string Receipt => Path.Combine(User, "cybeNex", "ModelInput", "installed-2024.json");
    string History => Path.Combine(User, "cybeNex", "ModelInput", "history");

    public SetupTests()
    {
        // The package is laid out as the build lays it out, from the add-in this test run references.
        Directory.CreateDirectory(Path.GetDirectoryName(Dll));
        File.Copy(typeof(ModelInputApplication).Assembly.Location, Dll);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModelInput.addin.template"), Path.Combine(Package, "ModelInput.addin.template"));
        // The recorded sha256 is the one Install checks. Appending to the dll later breaks the
        // match.
        File.WriteAllText(Path.Combine(Package, "revit", "2024", "package.json"), Json.Serialize(new { product = "cybeNex ModelInput", year = 2024, version = Version, files = new[] { new { name = "CybeNex.IfcRequirements.dll", sha256 = InstallerCore.Hash(Dll) } } }));
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Read from the copied dll, so the expectations follow whatever version the build stamps.
    /// </summary>
    string Version => AssemblyName.GetAssemblyName(Dll).Version.ToString();

    // Results are read back from the JSON that Program prints.
    Dictionary<string, object> Run(Func<InstallerCore, object> job) => Json.Deserialize<Dictionary<string, object>>(Json.Serialize(job(new InstallerCore(Package, User, 2024, Common))));

    /// <summary>
    /// JSON arrays come back as collections, so they are counted through ICollection.
    /// </summary>
    static int Count(object list) => ((ICollection)list).Count;

    /// <summary>
    /// Writes a manifest with one AddIn element for each id, all pointing at the same assembly.
    /// </summary>
    static string Write(string directory, string name, params string[] ids)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>" + string.Concat(ids.Select(id => $"\n  <AddIn Type=\"Application\"><Assembly>a.dll</Assembly><AddInId>{id}</AddInId><FullClassName>A.App</FullClassName><VendorId>a</VendorId></AddIn>")) + "\n</RevitAddIns>\n");
        return path;
    }

    /// <summary>
    /// The first AddIn's Assembly in the installed manifest is the path of the copied payload dll.
    /// </summary>
    string InstalledAssembly()
    {
        var manifest = new XmlDocument();
        manifest.Load(Manifest);
        return manifest.SelectSingleNode("/RevitAddIns/AddIn/Assembly").InnerText;
    }

    static string[] Files(string directory) => Directory.Exists(directory) ? Directory.GetFiles(directory, "*", SearchOption.AllDirectories) : new string[0];

    [Fact]
    public void PlanReportsVersionManifestAndRetirementsAndWritesNothing()
    {
        // A manifest holding one of the installer's own ids alongside an id it does not own.
        var mixed = Write(UserAddins, "mixed.addin", InstallerCore.ids[0], Vendor);
        var before = File.ReadAllBytes(mixed);

        var plan = Run(core => core.Plan());

        Assert.Equal(Version, plan["version"]);
        Assert.Equal(Manifest, plan["manifest"]);
        Assert.Equal(false, plan["writes"]);
        // The plan counts one entry to remove from the mixed manifest. The mixed file remains the
        // only file under the user root, with its bytes unchanged.
        Assert.Equal(1, ((Dictionary<string, object>)((IList)plan["retirements"])[0])["removedEntries"]);
        Assert.Equal(new[] { mixed }, Files(User));
        Assert.Equal(before, File.ReadAllBytes(mixed));
    }

    [Fact]
    public void InstallWritesManifestReceiptAndPayloadRetiresOldEntriesAndUpgrades()
    {
        var mixed = Write(UserAddins, "mixed.addin", InstallerCore.ids[0], Vendor);
        // Holds only an owned id, so retiring its entry leaves nothing in it.
        var legacy = Write(CommonAddins, "legacy.addin", InstallerCore.ids[1]);
        var vendor = Write(CommonAddins, "vendor.addin", Vendor);
        var vendorBytes = File.ReadAllBytes(vendor);

        var first = Run(core => core.Install());

        Assert.Equal("installed", first["action"]);
        // The manifest points at a copy of the dll inside the user data folder, not at the
        // package.
        Assert.StartsWith(Path.Combine(User, "cybeNex", "ModelInput", "packages", "2024-"), InstalledAssembly());
        Assert.Equal(InstallerCore.Hash(Dll), InstallerCore.Hash(InstalledAssembly()));
        Assert.True(File.Exists(Receipt));
        // mixed and legacy are both retired, and each is backed up as a .saved file first.
        Assert.Equal(2, Count(first["retiredManifests"]));
        Assert.Equal(2, Count(Directory.GetFiles((string)first["retiredBackup"], "*.saved")));
        // The owned entry is removed from mixed while its Vendor entry stays. legacy is deleted
        // outright, and the vendor-only file keeps its bytes.
        Assert.DoesNotContain(InstallerCore.ids[0], File.ReadAllText(mixed));
        Assert.Contains(Vendor, File.ReadAllText(mixed));
        Assert.False(File.Exists(legacy));
        Assert.Equal(vendorBytes, File.ReadAllBytes(vendor));

        // The receipt from the first install supplies previousVersion.
        Assert.Equal(Version, Run(core => core.Plan())["previousVersion"]);
        var second = Run(core => core.Install());

        Assert.Equal("installed", second["action"]);
        Assert.Equal(0, Count(second["retiredManifests"]));
        // The upgrade archives the previous manifest and receipt in history, exactly one of each.
        Assert.Single(Directory.GetFiles(History, "2024-*.addin.saved"));
        Assert.Single(Directory.GetFiles(History, "2024-*.json"));
        Assert.True(File.Exists(Manifest) && File.Exists(Receipt));
        Assert.Equal(vendorBytes, File.ReadAllBytes(vendor));
    }

    [Fact]
    public void UninstallRemovesPayloadManifestAndReceiptKeepsBackupsThenAnswersNotRegistered()
    {
        Run(core => core.Install());
        // Installing twice first means the uninstall runs with history already present.
        Run(core => core.Install());
        var payload = Path.GetDirectoryName(InstalledAssembly());

        var removed = Run(core => core.Uninstall());

        Assert.Equal("PASS", removed["status"]);
        Assert.False(Directory.Exists(payload));
        Assert.False(File.Exists(Manifest));
        Assert.False(File.Exists(Receipt));
        // Backups stay behind after everything is removed.
        Assert.True(File.Exists(Path.Combine((string)removed["ownedBackup"], "inventory.json")));
        // Once the receipt is gone, a second uninstall reports "not registered" instead of
        // failing.
        Assert.Equal("not registered", Run(core => core.Uninstall())["action"]);
    }

    [Fact]
    public void UnownedManifestAtTargetAndChangedPackageFileAreRefused()
    {
        // A file at the manifest's target path that holds none of the installer's ids.
        var unowned = Write(UserAddins, "cybeNex.ModelInput.addin", Vendor);
        var before = File.ReadAllBytes(unowned);

        Assert.Contains("unowned registration", Assert.Throws<InvalidDataException>(() => Run(core => core.Install())).Message);
        Assert.Equal(before, File.ReadAllBytes(unowned));

        File.Delete(unowned);
        // One appended byte makes the dll's hash differ from package.json, and Install refuses
        // before writing a manifest.
        File.AppendAllText(Dll, " ");
        Assert.Contains("hash mismatch", Assert.Throws<InvalidDataException>(() => Run(core => core.Install())).Message);
        Assert.False(File.Exists(Manifest));
    }

    [Fact]
    public void ChangedManifestStopsUninstall()
    {
        Run(core => core.Install());
        // Any change to the installed manifest makes Uninstall refuse. The receipt and payload
        // stay in place.
        File.AppendAllText(Manifest, "<!-- edited -->");

        Assert.Contains("changed outside", Assert.Throws<InvalidDataException>(() => Run(core => core.Uninstall())).Message);
        Assert.True(File.Exists(Receipt));
        Assert.True(File.Exists(InstalledAssembly()));
    }

    [Fact]
    public void FailureAfterRetirementRestoresRetiredFiles()
    {
        var mixed = Write(UserAddins, "mixed.addin", InstallerCore.ids[0], Vendor);
        var legacy = Write(CommonAddins, "legacy.addin", InstallerCore.ids[1]);
        var mixedBytes = File.ReadAllBytes(mixed);
        var legacyBytes = File.ReadAllBytes(legacy);
        // A folder where the receipt goes makes its move, the last step after retirement, fail.
        Directory.CreateDirectory(Receipt);

        // The failure happens after mixed and legacy have been retired.
        Assert.ThrowsAny<Exception>(() => Run(core => core.Install()));

        // Both retired files are restored byte for byte, no manifest is left, and no .pending file
        // remains.
        Assert.Equal(mixedBytes, File.ReadAllBytes(mixed));
        Assert.Equal(legacyBytes, File.ReadAllBytes(legacy));
        Assert.False(File.Exists(Manifest));
        Assert.Empty(Directory.GetFiles(UserAddins, "*.pending"));
    }
}
