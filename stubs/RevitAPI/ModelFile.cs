// Stand-in only (no Revit counterpart): reads the stand-in's model file, a JSON document described
// in README.md, into an in-memory Document. Values are in Revit's internal units (feet).
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unlike Revit, which opens binary .rvt projects through its own API, this builds the document
    /// from JSON: each entry of the elements array becomes an element of the class its kind names,
    /// takes its id, category, type, level, box and parameters, and is added in file order. An
    /// unknown kind or parameter type throws InvalidDataException, an unknown enum name throws from
    /// Enum.Parse, and a missing elements array or id throws from GetProperty, so one bad entry
    /// stops the whole read.
    /// </summary>
    internal static class ModelFile
    {
        internal static Document Read(string path, Autodesk.Revit.ApplicationServices.Application application)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            var doc = new Document(application)
            {
                PathName = Path.GetFullPath(path), Title = Text(root, "title") ?? Path.GetFileNameWithoutExtension(path),
                IsReadOnly = Flag(root, "readOnly"), IsFamilyDocument = Flag(root, "family"), IsWorkshared = Flag(root, "workshared"),
                UserName = Text(root, "user") ?? Environment.UserName
            };
            foreach (var item in root.GetProperty("elements").EnumerateArray())
            {
                var kind = Text(item, "kind") ?? "element";
                Element element = kind switch
                {
                    "element" => new Element(), "type" => new ElementType { FamilyName = Text(item, "familyName") }, "level" => new Level(),
                    "view" => new View { IsTemplate = Flag(item, "template") },
                    "view3D" => new View3D { IsTemplate = Flag(item, "template"), IsPerspective = Flag(item, "perspective") },
                    "viewFamilyType" => new ViewFamilyType { ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), Text(item, "viewFamily")) },
                    "link" => new RevitLinkInstance(), "projectInformation" => new ProjectInfo(),
                    _ => throw new InvalidDataException("Unknown element kind: " + kind)
                };
                element.Id = new ElementId(item.GetProperty("id").GetInt64());
                element.Name = Text(item, "name") ?? "";
                element.UniqueId = Text(item, "uniqueId");
                if (Text(item, "category") is string category)
                {
                    var id = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), category);
                    element.Category = new Category(id, Text(item, "categoryName") ?? category.Substring(4));
                }
                if (item.TryGetProperty("type", out var type)) element.TypeId = new ElementId(type.GetInt64());
                if (item.TryGetProperty("level", out var level)) element.LevelId = new ElementId(level.GetInt64());
                if (Text(item, "exportGuid") is string guid) element.ExportId = Guid.Parse(guid);
                element.Owner = Text(item, "owner");
                if (item.TryGetProperty("box", out var box))
                    element.Box = new BoundingBoxXYZ { Min = Point(box[0]), Max = Point(box[1]) };
                if (item.TryGetProperty("parameters", out var parameters))
                    foreach (var p in parameters.EnumerateArray()) element.Parameters.Items.Add(Parameter(element, p));
                doc.Add(element);
            }
            return doc;
        }

        static Parameter Parameter(Element element, JsonElement item)
        {
            var idValue = item.GetProperty("id");
            // A built-in parameter is named by its BuiltInParameter member, as Revit gives it a negative id.
            var id = idValue.ValueKind == JsonValueKind.String ? new ElementId((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), idValue.GetString())) : new ElementId(idValue.GetInt64());
            var type = Text(item, "type") ?? "text";
            var (storage, spec) = type switch
            {
                "text" => (StorageType.String, SpecTypeId.String.Text), "integer" => (StorageType.Integer, SpecTypeId.Int.Integer),
                "yesno" => (StorageType.Integer, SpecTypeId.Boolean.YesNo), "number" => (StorageType.Double, SpecTypeId.Number),
                "length" => (StorageType.Double, SpecTypeId.Length), "area" => (StorageType.Double, SpecTypeId.Area),
                "volume" => (StorageType.Double, SpecTypeId.Volume), "elementId" => (StorageType.ElementId, SpecTypeId.Reference),
                _ => throw new InvalidDataException("Unknown parameter type: " + type)
            };
            object value = null;
            if (item.TryGetProperty("value", out var v) && v.ValueKind != JsonValueKind.Null)
                value = storage switch
                {
                    StorageType.String => v.GetString(),
                    StorageType.Integer => v.ValueKind == JsonValueKind.True ? 1 : v.ValueKind == JsonValueKind.False ? 0 : v.GetInt32(),
                    StorageType.Double => v.GetDouble(),
                    _ => (object)new ElementId(v.GetInt64())
                };
            return new Parameter(element, id, new Definition(Text(item, "name"), spec), storage, Flag(item, "readOnly"), value);
        }

        static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static bool Flag(JsonElement item, string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        static XYZ Point(JsonElement item) => new XYZ(item[0].GetDouble(), item[1].GetDouble(), item[2].GetDouble());
    }
}
