// Stand-in for Revit's UI API (RevitAPIUI.dll), not Autodesk's code: see RevitAPI.DB.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using WinForms = System.Windows.Forms;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        // Stand-in only: Revit creates this when a button is clicked.
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// Always IntPtr.Zero in this stub; Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public UIDocument OpenAndActivateDocument(string modelPath) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(modelPath));
    }

    public class UIDocument
    {
        View activeView;
        internal readonly List<ElementId> Shown = new List<ElementId>();
        public UIDocument(Document document)
        {
            Document = document;
            activeView = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
        }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public View ActiveView
        {
            get => activeView;
            set => activeView = value?.Document == Document && !value.IsTemplate ? value : throw new ArgumentException("The view can't be made active.");
        }
        /// <summary>
        /// In this stub this only records the id in Shown; Revit brings the element into view.
        /// </summary>
        public void ShowElements(ElementId elementId) { Shown.Clear(); Shown.Add(elementId); }
        /// <summary>
        /// Does nothing in this stub; Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class UIControlledApplication
    {
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        // Stand-in only: Revit hands this to OnStartup.
        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public ControlledApplication ControlledApplication { get; }
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("A panel with this name already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only push buttons are accepted here: any other item data fails this cast, whereas
            // Revit also takes other kinds of ribbon item data.
            var data = (PushButtonData)itemData;
            if (items.Any(i => i.Name == data.Name)) throw new ArgumentException("An item with this name already exists.");
            var button = new PushButton(data);
            items.Add(button);
            return button;
        }
        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name) { Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Cancel = 8 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2 }

    /// <summary>Shows its text in a WinForms message box, and writes it to the console.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            // ExpandedContent is shown together with the rest of the text here, whereas Revit
            // keeps it collapsed until the user expands it.
            var text = string.Join("\n\n", new[] { MainInstruction, MainContent, ExpandedContent }.Where(t => !string.IsNullOrEmpty(t)));
            Console.WriteLine("[TaskDialog] " + Title + "\n" + text);
            var buttons = CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) ? WinForms.MessageBoxButtons.OKCancel : WinForms.MessageBoxButtons.OK;
            return WinForms.MessageBox.Show(text, Title, buttons) == WinForms.DialogResult.OK ? TaskDialogResult.Ok : TaskDialogResult.Cancel;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = elementIds.Where(id => id != null).Distinct().ToList(); }
    }
}
