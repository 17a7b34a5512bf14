using System.Globalization;
using Autodesk.Revit.DB;

namespace CybeNex.IfcRequirements;

/// <summary>
/// One preview row. BuildRows fills it; PreviewForm, ApplyRows and ModelInputApi read it.
/// </summary>
public sealed class ImportRow
{
    public Change Change { get; set; }
    public ElementId ElementId { get; set; }
    public long ParameterId { get; set; }
    public Parameter Parameter { get; set; }
    public string Status { get; set; }
    public ModelInputReasonCode Code { get; set; }
    public bool Apply { get; set; }
    /// <summary>
    /// What the preview saw, so ApplyRows can refuse a parameter that changed since.
    /// </summary>
    public bool CurrentHasValue { get; set; }
    public object CurrentRaw { get; set; }
    public string Current { get; set; }
    public string ParameterName { get; set; }
    public string Category { get; set; }
    public string ExpectedType { get; set; }
    public string ElementDisplay { get; set; }
    /// <summary>
    /// Kept after blocking codes clear Parameter, so the preview can still name the element.
    /// </summary>
    public Element ReviewElement { get; set; }
    public Parameter ReviewParameter { get; set; }
    public string Diagnostic { get; set; }
}

/// <summary>
/// One entry of the mapping screen's combo boxes, bound by DisplayMember Label and ValueMember Id.
/// </summary>
public sealed class ParameterChoice
{
    public ParameterChoice()
    {
        Id = long.MinValue;
        Label = L.T("(nieprzypisane)");
    }

    public ParameterChoice(Parameter parameter)
    {
        Parameter = parameter;
        Id = parameter.Id.Value;
        Label = parameter.Definition.Name;
    }

    public long Id { get; }
    public string Label { get; }
    public Parameter Parameter { get; }
}

/// <summary>
/// Revit parameters against IFC values. Read and Native give one comparable form: text as string,
/// Yes/No as bool, integers as long and doubles in Revit's internal units (feet).
/// </summary>
internal static class ParameterValues
{
    public static bool Compatible(Parameter parameter, Change change, bool forWrite)
    {
        if (parameter == null || (forWrite && parameter.IsReadOnly)) return false;
        var spec = parameter.Definition.GetDataType();
        var storage = parameter.StorageType;
        return TypedValues.Family(TypedValues.TypeOf(change)) switch
        {
            "text" => storage == StorageType.String,
            "integer" => storage == StorageType.Integer && spec != SpecTypeId.Boolean.YesNo,
            "boolean" => storage == StorageType.Integer && spec == SpecTypeId.Boolean.YesNo,
            "number" => storage == StorageType.Double && spec == SpecTypeId.Number,
            "length" => storage == StorageType.Double && spec == SpecTypeId.Length,
            "area" => storage == StorageType.Double && spec == SpecTypeId.Area,
            "volume" => storage == StorageType.Double && spec == SpecTypeId.Volume,
            _ => false
        };
    }

    public static object Read(Parameter parameter) => parameter.StorageType switch
    {
        StorageType.String => parameter.AsString() ?? "",
        StorageType.Integer when parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo => parameter.AsInteger() != 0,
        StorageType.Integer => (long)parameter.AsInteger(),
        StorageType.Double => parameter.AsDouble(),
        _ => null
    };

    public static object Native(Change change, object value) => TypedValues.Family(TypedValues.TypeOf(change)) switch
    {
        "text" => (string)value,
        "integer" => (long)TypedValues.Number(value),
        "boolean" => (bool)value,
        "number" => TypedValues.Number(value),
        "length" or "area" or "volume" => TypedValues.Number(value) * ToInternal(change),
        _ => throw new InvalidDataException(L.T("Nieobsługiwany typ"))
    };

    public static bool Write(Parameter parameter, object native) => native switch
    {
        string text => parameter.Set(text),
        bool flag => parameter.Set(flag ? 1 : 0),
        long number => parameter.Set(checked((int)number)),
        double number => parameter.Set(number),
        _ => false
    };

    /// <summary>
    /// Unit conversion leaves rounding, so numbers count as equal within a relative 1e-9.
    /// </summary>
    public static bool Equal(object a, object b)
    {
        if (!IsNumber(a) || !IsNumber(b)) return Equals(a, b);
        double x = Convert.ToDouble(a, CultureInfo.InvariantCulture), y = Convert.ToDouble(b, CultureInfo.InvariantCulture);
        return Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
    }

    public static string Display(Parameter parameter, Change change)
    {
        if (parameter == null || !parameter.HasValue) return L.T("(brak)");
        var value = Read(parameter);
        var family = TypedValues.Family(TypedValues.TypeOf(change));
        if (value is double number && (family == "length" || family == "area" || family == "volume")) value = number / ToInternal(change);
        return TypedValues.Display(value, change);
    }

    static bool IsNumber(object value) => value is long || value is int || value is double;

    /// <summary>
    /// Internal units per one unit of the change: feet, square feet or cubic feet.
    /// </summary>
    static double ToInternal(Change change) => TypedValues.Unit(change) switch
    {
        "m" => 1 / 0.3048,
        "mm" => 1 / 304.8,
        "cm" => 1 / 30.48,
        "ft" or "foot" or "feet" => 1,
        "in" or "inch" or "inches" => 1 / 12.0,
        "m²" => 1 / (0.3048 * 0.3048),
        "m³" => 1 / (0.3048 * 0.3048 * 0.3048),
        _ => throw new InvalidDataException(L.T("Nieobsługiwana jednostka IFC"))
    };
}
