using System.Globalization;
using Autodesk.Revit.DB;

namespace CybeNex.IfcRequirements;

/// <summary>
/// The model that a review parameter lives in.
/// </summary>
internal sealed class ModelConnection
{
    public ModelConnection(Document document)
    {
        Document = document;
    }

    public Document Document { get; }
}

/// <summary>
/// Identity texts for the preview: the element's Mark and, for an instance parameter of the
/// element itself, its place in the model.
/// </summary>
internal static class ParameterMatcher
{
    public static string ElementMark(Element element) => element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();

    public static string ElementCoordinateLabel(Element element)
    {
        var box = element.get_BoundingBox(null);
        if (box == null) return null;
        // Internal units are feet; the label shows the box centre in metres.
        Func<double, double, string> metres = (min, max) => ((min + max) / 2 * 0.3048).ToString("0.00", CultureInfo.InvariantCulture);
        return "X " + metres(box.Min.X, box.Max.X) + " · Y " + metres(box.Min.Y, box.Max.Y) + " · Z " + metres(box.Min.Z, box.Max.Z) + " m";
    }

    /// <summary>
    /// Mappings write instance parameters, so only a parameter held by the element itself (not by
    /// its type), as found in the connection's document, matches.
    /// </summary>
    public static bool LevelMatches(Element element, Parameter parameter, ModelConnection connection, Change change)
    {
        var found = connection.Document.GetElement(element.Id);
        return found != null && found is not ElementType && parameter.Element?.Id == found.Id;
    }
}
