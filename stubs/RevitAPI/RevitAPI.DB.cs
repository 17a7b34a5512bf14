// Stand-in for Revit's API (RevitAPI.dll), not Autodesk's code: Revit, the host program, can't run
// here. It holds only the members the add-in and the host stand-in call, under Revit 2024's names,
// and does their work on an in-memory model read from a model file (see ModelFile.cs and README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, German, Polish }

    public class ControlledApplication
    {
        // Stand-in only: Revit creates this itself.
        public ControlledApplication(LanguageType language) { Language = language; }
        public LanguageType Language { get; }
    }

    public class Application : ControlledApplication
    {
        public Application(LanguageType language = LanguageType.English_USA) : base(language) { }
        public Autodesk.Revit.DB.Document OpenDocumentFile(string modelPath) => Autodesk.Revit.DB.ModelFile.Read(modelPath, this);
    }
}

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum ViewFamily { Invalid, FloorPlan, ThreeDimensional }
    public enum BuiltInParameter { INVALID = -1, ALL_MODEL_MARK = -1000001 }
    public enum BuiltInCategory { INVALID = -1, OST_Walls = -2000001, OST_Floors = -2000002, OST_Doors = -2000003, OST_Windows = -2000004, OST_Roofs = -2000005, OST_Rooms = -2000006 }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Category
    {
        internal Category(BuiltInCategory id, string name) { Id = new ElementId((long)id); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is object && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId left, ForgeTypeId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ForgeTypeId left, ForgeTypeId right) => !(left == right);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:volume");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:integer"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:yesno"); }
        internal static ForgeTypeId Reference { get; } = new ForgeTypeId("spec:reference");
    }

    public class Definition
    {
        readonly ForgeTypeId dataType;
        internal Definition(string name, ForgeTypeId dataType) { Name = name; this.dataType = dataType; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => dataType;
    }

    public class Parameter
    {
        object value;
        internal Parameter(Element element, ElementId id, Definition definition, StorageType storage, bool readOnly, object value)
        { Element = element; Id = id; Definition = definition; StorageType = storage; IsReadOnly = readOnly; this.value = value; }
        public ElementId Id { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public Element Element { get; }
        public bool HasValue => value != null;
        public string AsString() => StorageType == StorageType.String ? value as string : null;
        public double AsDouble() => StorageType == StorageType.Double && value != null ? (double)value : 0;
        public int AsInteger() => StorageType == StorageType.Integer && value != null ? (int)value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? value as ElementId ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
        public bool Set(string text) => Store(StorageType.String, text);
        public bool Set(int number) => Store(StorageType.Integer, number);
        public bool Set(double number) => Store(StorageType.Double, number);

        bool Store(StorageType storage, object next)
        {
            // As in Revit: a change outside a started transaction is an error; a read-only
            // parameter or a value of another storage type is refused with false.
            if (!Element.Document.IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden outside a started transaction.");
            if (IsReadOnly || storage != StorageType) return false;
            var previous = value;
            Element.Document.Change(() => value = previous);
            value = next;
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>
    /// An empty class in this stub, unlike Revit's ElementSet, which holds and enumerates elements.
    /// </summary>
    public class ElementSet { }

    public class Element
    {
        internal Element() { }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public virtual string Name { get; internal set; }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal Guid? ExportId;
        internal string Owner;
        internal BoundingBoxXYZ Box;
        public ParameterSet Parameters { get; } = new ParameterSet();
        public ElementId GetTypeId() => TypeId;
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.Items.FirstOrDefault(p => p.Id.Value == (long)parameterId);
        public IList<Parameter> GetParameters(string name) => Parameters.Items.Where(p => p.Definition.Name == name).ToList();
        /// <summary>
        /// The view argument is ignored here, so every view gets the same new box built from the
        /// stored corners. In Revit, the given view can change the box that is returned.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max };
    }

    public class ElementType : Element { public string FamilyName { get; internal set; } }
    public class Level : Element { }
    public class ProjectInfo : Element { }
    public class RevitLinkInstance : Element { }
    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; internal set; } }

    public class View : Element
    {
        public bool IsTemplate { get; internal set; }
    }

    public class View3D : View
    {
        bool sectionBoxActive;
        BoundingBoxXYZ sectionBox;
        public bool IsPerspective { get; internal set; }
        public bool IsSectionBoxActive
        {
            get => sectionBoxActive;
            set { var previous = sectionBoxActive; Document.Change(() => sectionBoxActive = previous); sectionBoxActive = value; }
        }
        public void SetSectionBox(BoundingBoxXYZ box)
        {
            var previous = sectionBox;
            Document.Change(() => sectionBox = previous);
            sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max };
        }
        public BoundingBoxXYZ GetSectionBox() => sectionBox;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("The view family type is not a 3D view family type.");
            var view = new View3D { Name = document.Elements.Values.Any(e => e is View3D && e.Name == "{3D}") ? "3D View " + document.NextId : "{3D}" };
            document.Change(() => document.Elements.Remove(view.Id));
            return (View3D)document.Add(view);
        }
    }

    public class Document
    {
        internal readonly Dictionary<ElementId, Element> Elements = new Dictionary<ElementId, Element>();
        internal List<Action> UndoLog;
        internal Document(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsFamilyDocument { get; internal set; }
        public bool IsWorkshared { get; internal set; }
        /// <summary>
        /// Always true in this stub; in Revit it becomes false once the document is closed.
        /// </summary>
        public bool IsValidObject => true;
        public bool IsModifiable => UndoLog != null;
        internal string UserName;
        internal long NextId = 1;
        public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public Element GetElement(ElementId id) => id != null && Elements.TryGetValue(id, out var element) ? element : null;

        internal Element Add(Element element)
        {
            element.Document = this;
            element.Id ??= new ElementId(NextId);
            NextId = Math.Max(NextId, element.Id.Value + 1);
            element.UniqueId ??= Guid.NewGuid().ToString();
            Elements.Add(element.Id, element);
            return element;
        }

        /// <summary>Records how to undo a change; a change needs a started transaction, as in Revit.</summary>
        internal void Change(Action undo)
        {
            if (!IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden outside a started transaction.");
            UndoLog.Add(undo);
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        TransactionStatus status = TransactionStatus.Uninitialized;
        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }
        public TransactionStatus GetStatus() => status;

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || document.IsModifiable) throw new InvalidOperationException("A transaction is already started.");
            if (document.IsReadOnly) throw new InvalidOperationException("The document is read-only.");
            document.UndoLog = new List<Action>();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.UndoLog = null;
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            var log = document.UndoLog;
            document.UndoLog = null;
            for (var i = log.Count - 1; i >= 0; i--) log[i]();
            return status = TransactionStatus.RolledBack;
        }

        // As in Revit, a transaction left started is rolled back when it is disposed.
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;
        /// <summary>
        /// With no filter applied, this stub lists every element, types included, whereas Revit
        /// throws when a collector without a filter is iterated.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.Elements.Values.ToList(); }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType).ToList(); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => !(e is ElementType)).ToList(); return this; }
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ExportUtils
    {
        public static Guid GetExportId(Document document, ElementId elementId) =>
            document.GetElement(elementId)?.ExportId ?? throw new ArgumentException("The element has no export id.");
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            var owner = document.GetElement(elementId)?.Owner;
            return string.IsNullOrEmpty(owner) ? CheckoutStatus.NotOwned : owner == document.UserName ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
    }
}
