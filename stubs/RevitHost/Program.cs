// Stand-in for Revit itself, not Autodesk's code: Revit can't run here. It does Revit's part for the
// add-in and no more: reads the .addin manifests of Revit 2024, starts each application add-in,
// opens a model file (see stubs/RevitAPI/ModelFile.cs) as the active document and runs the command
// of a ribbon button, or calls the add-in's public API as other code inside Revit would. Then it
// prints what the run left in the model: changed parameter values, selection and 3D section box.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    const string Usage = "Usage: RevitHost <model.json> [ButtonName]\n" +
        "       RevitHost api-compare <model.json> <source> <mapping.json>\n" +
        "       RevitHost api-apply <model.json> <source> <mapping.json> <selection.json> [--dry-run]\n" +
        "Options: --addins DIR (default <ApplicationData>/Autodesk/Revit/Addins/2024), --language Polish|German|English_USA";

    // Revit runs add-ins on its single UI thread; the add-in's dialogs need a single-threaded apartment.
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            var addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2024");
            var language = LanguageType.English_USA;
            var dryRun = false;
            var words = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--addins" && i + 1 < args.Length) addins = args[++i];
                else if (args[i] == "--language" && i + 1 < args.Length && Enum.GetNames(typeof(LanguageType)).Contains(args[i + 1])) language = (LanguageType)Enum.Parse(typeof(LanguageType), args[++i]);
                else if (args[i] == "--dry-run") dryRun = true;
                else if (args[i].StartsWith("--")) throw new ArgumentException(Usage);
                else words.Add(args[i]);
            }
            var verb = words.Count > 0 && (words[0] == "api-compare" || words[0] == "api-apply") ? words[0] : null;
            if (verb == null ? words.Count < 1 || words.Count > 2 || dryRun : words.Count != (verb == "api-compare" ? 4 : 5) || (dryRun && verb != "api-apply"))
                throw new ArgumentException(Usage);
            var model = words[verb == null ? 0 : 1];

            var application = new Application(language);
            var controlled = new UIControlledApplication(application);
            var (started, failed) = StartAddIns(addins, controlled);
            var uiapp = new UIApplication(application);
            var uidoc = uiapp.OpenAndActivateDocument(model);
            var doc = uidoc.Document;
            Console.WriteLine("Document: " + doc.Title + " (" + doc.PathName + ")" + (doc.IsReadOnly ? ", read-only" : ""));
            Console.WriteLine("Ribbon buttons (panel | name | text | class):");
            foreach (var panel in controlled.GetRibbonPanels())
                foreach (var button in panel.GetItems().OfType<PushButton>())
                    Console.WriteLine("  " + panel.Name + " | " + button.Name + " | " + button.ItemText + " | " + button.ClassName);

            var before = Parameters(doc).ToDictionary(p => p, Show);
            if (verb == null && words.Count == 2) Click(controlled, uiapp, words[1]);
            else if (verb != null) CallApi(started.Select(a => a.GetType().Assembly), doc, verb, words, dryRun);

            Console.WriteLine("Changed values (element | parameter: before -> after; lengths in feet):");
            var changed = Parameters(doc).Where(p => before.TryGetValue(p, out var old) && old != Show(p)).ToList();
            foreach (var p in changed) Console.WriteLine("  " + p.Element.Id + " | " + p.Definition.Name + ": " + before[p] + " -> " + Show(p));
            if (changed.Count == 0) Console.WriteLine("  (none)");
            var selection = uidoc.Selection.GetElementIds();
            Console.WriteLine("Selection: " + (selection.Count == 0 ? "(none)" : string.Join(", ", selection)));
            Console.WriteLine("Shown: " + (uidoc.Shown.Count == 0 ? "(none)" : string.Join(", ", uidoc.Shown)));
            Console.WriteLine("Active view: " + uidoc.ActiveView?.Name);
            if (uidoc.ActiveView is View3D view && view.IsSectionBoxActive && view.GetSectionBox() is BoundingBoxXYZ box)
                Console.WriteLine("Section box: " + box.Min + " - " + box.Max);

            foreach (var app in started) app.OnShutdown(controlled);
            return failed ? 1 : 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("RevitHost: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
            return 1;
        }
    }

    /// <summary>Loads each Application add-in the manifests name and calls its OnStartup, as Revit does at start.</summary>
    static (List<IExternalApplication>, bool) StartAddIns(string folder, UIControlledApplication controlled)
    {
        var started = new List<IExternalApplication>();
        var failed = false;
        if (!Directory.Exists(folder)) { Console.WriteLine("No add-in folder: " + folder); return (started, false); }
        // Manifests are user-editable files: no DTD, no external resources.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        foreach (var manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var xml = new XmlDocument { XmlResolver = null };
            try { using (var reader = XmlReader.Create(manifest, settings)) xml.Load(reader); }
            catch (Exception ex) { Console.Error.WriteLine("Manifest " + manifest + " not read: " + ex.Message); failed = true; continue; }
            foreach (XmlElement addIn in xml.SelectNodes("/RevitAddIns/AddIn[@Type='Application']"))
            {
                var className = addIn["FullClassName"]?.InnerText.Trim();
                var path = addIn["Assembly"]?.InnerText.Trim() ?? "";
                // A relative assembly path is read from the manifest's folder.
                path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), path);
                try
                {
                    var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(path).GetType(className, true));
                    Console.WriteLine("Add-in " + addIn["Name"]?.InnerText + ": " + className + " from " + path + ", OnStartup " + app.OnStartup(controlled));
                    started.Add(app);
                }
                catch (Exception ex)
                {
                    // Revit reports a broken add-in and starts without it.
                    Console.Error.WriteLine("Add-in " + className + " from " + path + " not started: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
                    failed = true;
                }
            }
        }
        return (started, failed);
    }

    /// <summary>Runs the command a ribbon button names, as a click on it in Revit does.</summary>
    static void Click(UIControlledApplication controlled, UIApplication uiapp, string name)
    {
        var button = controlled.GetRibbonPanels().SelectMany(p => p.GetItems()).OfType<PushButton>().FirstOrDefault(b => b.Name == name)
            ?? throw new ArgumentException("No ribbon button named " + name + ".");
        var type = Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true);
        // Revit refuses a command that does not declare its transaction mode.
        if (type.GetCustomAttribute<TransactionAttribute>() == null) throw new InvalidOperationException(button.ClassName + " has no Transaction attribute.");
        var command = (IExternalCommand)Activator.CreateInstance(type);
        var message = "";
        var result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        Console.WriteLine("Command " + button.ClassName + ": " + result);
        Console.WriteLine("Message: " + message);
    }

    /// <summary>Calls ModelInputApi of the started add-in, as other code running inside Revit would.</summary>
    static void CallApi(IEnumerable<Assembly> addIns, Document doc, string verb, List<string> words, bool dryRun)
    {
        var api = addIns.Select(a => a.GetType("CybeNex.IfcRequirements.ModelInputApi")).FirstOrDefault(t => t != null)
            ?? throw new InvalidOperationException("ModelInputApi is not loaded: no started add-in holds it.");
        // The API takes absolute paths; the command line may give relative ones.
        var source = Path.GetFullPath(words[2]);
        var mapping = File.ReadAllText(words[3]);
        var json = verb == "api-compare"
            ? api.GetMethod("CompareJson").Invoke(null, new object[] { doc, source, mapping })
            : api.GetMethod("ApplyJson").Invoke(null, new object[] { doc, source, mapping, File.ReadAllText(words[4]), dryRun });
        Console.WriteLine((verb == "api-compare" ? "CompareJson" : "ApplyJson") + ":");
        Console.WriteLine(json);
    }

    static IEnumerable<Parameter> Parameters(Document doc) =>
        new FilteredElementCollector(doc).SelectMany(e => e.Parameters.Cast<Parameter>());

    static string Show(Parameter p) => !p.HasValue ? "(none)" : p.StorageType switch
    {
        StorageType.String => "\"" + p.AsString() + "\"",
        StorageType.Double => p.AsDouble().ToString("0.#########", CultureInfo.InvariantCulture),
        StorageType.Integer => p.AsInteger().ToString(CultureInfo.InvariantCulture),
        _ => p.AsElementId().ToString()
    };
}
