using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeNex.IfcRequirements;

/// <summary>
/// Named in the setup's manifest template. Revit calls OnStartup when it loads the add-in, and the
/// ribbon buttons name the commands it runs.
/// </summary>
public sealed class ModelInputApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        L.Configure(application.ControlledApplication.Language.ToString());
        var panel = application.CreateRibbonPanel("cybeNex ModelInput");
        var assembly = Assembly.GetExecutingAssembly().Location;
        panel.AddItem(new PushButtonData("ModelInputImport", L.T("Aktualizuj wymagania"), assembly, typeof(ImportCommand).FullName));
        panel.AddItem(new PushButtonData("ModelInputCompare", L.T("Porównaj wymagania"), assembly, typeof(CompareCommand).FullName));
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}

/// <summary>
/// Compare only: the same screens as ImportCommand, nothing written.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CompareCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => ImportCommand.Run(commandData, ref message, true);
}
