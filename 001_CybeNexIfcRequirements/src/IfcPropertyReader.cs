/*
 * Reads IFC STEP files into per-object property values, and uses them to build or check a packet
 * of property changes. IfcPropertyReader parses one file in its constructor. It indexes DATA
 * entities by id and type, maps each GlobalId to its entity, and links property sets to objects
 * through type and instance relationships. Each single-value property becomes an IfcScalar with a
 * type, value, unit and error. Compare diffs snippets against a source file to build a
 * ReturnPacket. FullIfcPacketValidator re-reads the source and a returned file, and throws at the
 * first change in the packet that they do not bear out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CybeNex.IfcRequirements;

internal sealed class IfcPropertyReader
{
    /// <summary>
    /// Schema is the upper-cased single name from FILE_SCHEMA; project is the one IFCPROJECT
    /// entity, excluded from Objects and used to find the project's default units.
    /// </summary>
    public string ProjectGuid; public string Schema; StepEntity project;
    readonly Dictionary<int,StepEntity> entities=new(); readonly Dictionary<string,List<StepEntity>> types=new();
    /// <summary>
    /// roots maps each valid GlobalId (argument 0) to its only entity, so every lookup by GUID is
    /// unambiguous.
    /// </summary>
    readonly Dictionary<string,StepEntity> roots=new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only non-project entities that ended up with at least one property field.
    /// </summary>
    public readonly Dictionary<string,IfcObjectProperties> Objects=new(StringComparer.Ordinal);
    /// <summary>
    /// Both map an entity id to property-set ids: own comes from IfcRelDefinesByProperties,
    /// inherited from the sets of the type linked by IfcRelDefinesByType.
    /// </summary>
    readonly Dictionary<int,List<int>> own=new(),inherited=new();
    public IfcPropertyReader(byte[] bytes){
        if(bytes.Length > 100L*1024*1024)throw new InvalidDataException(L.T("Limit IFC: 100 MB."));
        // The UTF-8 decoder throws on invalid bytes rather than substituting characters; a leading
        // BOM is then stripped.
        var statements=new StepParser(new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF')).Statements();
        if(statements.Count<6||statements[0]!="ISO-10303-21;"||statements.Last()!="END-ISO-10303-21;")throw new InvalidDataException(L.T("Wymagany IFC STEP."));
        var inData=false;var dataSections=0;
        foreach(var s in statements){
            // FILE_SCHEMA must hold exactly one list with exactly one name, e.g.
            // FILE_SCHEMA(('IFC4')); gives "IFC4"; two names are rejected as ambiguous.
            if(s.StartsWith("FILE_SCHEMA(",StringComparison.OrdinalIgnoreCase)){var p=new StepParser(s);var formatted=p.Value(0);p.End();if(formatted.Values?.Count!=1||formatted.Values[0].Values?.Count!=1)throw new InvalidDataException(L.T("Niejednoznaczny schemat IFC."));Schema=formatted.Values[0].Values[0].Text?.ToUpperInvariant();}
            if(s=="DATA;"){inData=true;dataSections++;continue;}
            if(s=="ENDSEC;"){inData=false;continue;}
            if(!inData)continue;
            // Inside DATA each statement must start #n=, with n positive and without leading
            // zeros.
            var m=Regex.Match(s,@"^#([1-9][0-9]*)=");if(!m.Success)throw new InvalidDataException(L.T("Nieobsługiwany rekord STEP."));var id=int.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture);
            // The rest must parse as one KEYWORD(args) value with nothing after it; a repeated id
            // is rejected.
            var sp=new StepParser(s[m.Length..]);var v=sp.Value(0);sp.End();if(v.Values==null||v.Token==null||entities.ContainsKey(id))throw new InvalidDataException(L.T("Powielony lub nieprawidłowy rekord STEP."));
            var e=new StepEntity{Id=id,Type=v.Token,Args=v.Values};entities.Add(id,e);
            if(!types.TryGetValue(e.Type,out var list))types[e.Type]=list=new();list.Add(e);
        }
        // Checked once all statements are seen: exactly one DATA section, schema IFC4 or IFC2X3.
        if(dataSections!=1||(Schema!="IFC4"&&Schema!="IFC2X3"))throw new InvalidDataException(L.T("Obsługiwane IFC4/IFC2x3 z jedną sekcją DATA."));
        var projects=OfType("IFCPROJECT");if(projects.Count!=1)throw new InvalidDataException(L.T("Wymagany jeden projekt w IFC."));project=projects[0];ProjectGuid=project.At(0).Text;
        if(!ValidGuid(ProjectGuid))throw new InvalidDataException(L.T("Nieprawidłowy GUID projektu."));
        foreach(var group in entities.Values.Where(e=>ValidGuid(e.At(0).Text)).GroupBy(e=>e.At(0).Text)){if(group.Count()!=1)throw new InvalidDataException(L.T("Powielony GUID w IFC: ")+group.Key);roots.Add(group.Key,group.First());}
        // Argument 5 may be one reference or a list, so a single value is wrapped. Bad set ids are
        // rejected later by Get in ReadSets.
        foreach(var rel in OfType("IFCRELDEFINESBYPROPERTIES")){var sets=rel.At(5).Values??new(){rel.At(5)};foreach(var obj in Refs(rel.At(4)))foreach(var set in sets)Add(own,obj,set.Reference);} 
        // The type's argument 5 lists its property sets; $ yields none.
        foreach(var rel in OfType("IFCRELDEFINESBYTYPE")){var type=Get(rel.At(5).Reference);foreach(var obj in Refs(rel.At(4)))foreach(var set in Refs(type.At(5)))Add(inherited,obj,set);} 
        // Type sets are read before instance sets, so an instance property with the same PSet and
        // name replaces the inherited field.
        foreach(var e in entities.Values.Where(e=>ValidGuid(e.At(0).Text)&&e.Id!=project.Id)){var obj=new IfcObjectProperties{Guid=e.At(0).Text,Name=e.At(2).Text??e.Type,Class=e.Type};ReadSets(obj,Sets(inherited,e.Id),false);ReadSets(obj,Sets(own,e.Id),true);if(obj.Fields.Count>0)Objects.Add(obj.Guid,obj);} 
    }
    /// <summary>
    /// Accepts 22 characters: first 0–3, then digits, letters, _ or $. Null is treated as empty and
    /// fails.
    /// </summary>
    static bool ValidGuid(string guid)=>Regex.IsMatch(guid??"",@"^[0-3][0-9A-Za-z_$]{21}$");
    internal IfcObjectProperties FindObject(string guid){
        if(Objects.TryGetValue(guid,out var obj))return obj;
        // Falls back to roots so an object without property fields is still found, with empty
        // Fields; unknown GUIDs and the project give null.
        if(!roots.TryGetValue(guid,out var root)||root.Id==project.Id)return null;
        return new IfcObjectProperties{Guid=guid,Name=root.At(2).Text,Class=root.Type};
    }
    /// <summary>
    /// The positive-reference check inside Select runs lazily, when the result is enumerated.
    /// </summary>
    static IEnumerable<int> Refs(StepValue value){if(value.Missing)return Enumerable.Empty<int>();if(value.Values==null)throw new InvalidDataException(L.T("Wymagana lista referencji IFC."));return value.Values.Select(v=>{if(v.Reference<=0)throw new InvalidDataException(L.T("Nieprawidłowa referencja IFC."));return v.Reference;});}
    static void Add(Dictionary<int,List<int>> map,int obj,int set){if(!map.TryGetValue(obj,out var list))map[obj]=list=new();list.Add(set);}
    static List<int> Sets(Dictionary<int,List<int>> map,int obj)=>map.TryGetValue(obj,out var list)?list:new();
    List<StepEntity> OfType(string type)=>types.TryGetValue(type,out var list)?list:new();
    StepEntity Get(int id)=>id>0&&entities.TryGetValue(id,out var e)?e:throw new InvalidDataException(L.T("Brak encji IFC #")+id);
    /// <summary>
    /// Duplicate tracking is per call, so an instance field may replace a type field without being
    /// flagged; instance is false for type sets.
    /// </summary>
    void ReadSets(IfcObjectProperties obj,List<int> setIds,bool instance){
        var scalarNames=new HashSet<string>();var psetNames=new HashSet<string>();
        foreach(var setId in setIds){var set=Get(setId);if(set.Type!="IFCPROPERTYSET"||set.At(2).Text=="cybeNex_ReturnPacket")continue;var name=set.At(2).Text;var duplicatePset=!psetNames.Add(name??"");
            // An invalid name sets one error; a repeated key, a duplicate set, or a type-set key
            // already in Fields sets the ambiguity error, which wins because it is assigned last.
            // The field is stored either way and overwrites any earlier one.
            foreach(var propertyId in Refs(set.At(4))){var prop=Get(propertyId);var propName=prop.At(0).Text;var key=new Change{pset=name,property=propName}.FieldKey;var scalar=Scalar(prop);if(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(propName)||name.Length>255||propName.Length>255)scalar.Error="Brak poprawnej nazwy PSet / pola";if(!scalarNames.Add(key)||duplicatePset||(obj.Fields.ContainsKey(key)&&!instance))scalar.Error="Niejednoznaczny PSet / parametr";obj.Fields[key]=scalar;obj.Names[key]=[name,propName];}
            // Every field with this PSet name is marked, including fields stored by an earlier
            // call.
            if(duplicatePset)foreach(var field in obj.Fields.Where(f=>obj.Names[f.Key][0]==name))field.Value.Error="Powielony PSet";
        }
    }
    /// <summary>
    /// InvalidDataException never escapes: it ends up in Error, keeping Type and Value as far as
    /// they were set. A $ nominal value returns a scalar with neither value nor error.
    /// </summary>
    IfcScalar Scalar(StepEntity property){var r=new IfcScalar();try{if(property.Type!="IFCPROPERTYSINGLEVALUE")throw new InvalidDataException(L.T("Tylko scalar IfcPropertySingleValue; złożone pola są pomijane"));var nominal=property.At(2);if(nominal.Missing)return r;r.Type=nominal.Token;string family=TypedValues.Family(r.Type);if(nominal.Values?.Count!=1)throw new InvalidDataException(L.T("Nieprawidłowa wartość nominalna"));var raw=nominal.Values[0];
        if(family=="text")r.Value=raw.Text??throw new InvalidDataException(L.T("Wymagany tekst IFC"));
        else if(family=="boolean"){if(raw.Token != ".T." && raw.Token != ".F.")throw new InvalidDataException(L.T("Nieprawidłowy boolean IFC"));r.Value=raw.Token==".T.";}
        else{if(!double.TryParse(raw.Token,NumberStyles.Float,CultureInfo.InvariantCulture,out var d))throw new InvalidDataException(L.T("Nieprawidłowa liczba IFC"));r.Value=d;}
        TypedValues.Validate(r.Value,r.Type);
        // Length, area and volume use argument 3 as their unit if it is set. Otherwise they need
        // the single unit of matching kind in the project's unit assignment (project argument 8).
        // Other families may not carry a unit.
        if(family=="length" || family=="area" || family=="volume"){
            var unitType=(family=="length"?"LENGTHUNIT":family=="area"?"AREAUNIT":"VOLUMEUNIT");
            if(!property.At(3).Missing)r.Unit=Unit(Get(property.At(3).Reference),unitType);
            else{var units=Refs(Get(project.At(8).Reference).At(0)).Select(Get).Where(u=>u.At(1).Token==("."+unitType+".")).ToList();if(units.Count!=1)throw new InvalidDataException(L.T("Brak jednoznacznej jednostki projektu"));r.Unit=Unit(units[0],unitType);}
        }else if(!property.At(3).Missing)throw new InvalidDataException(L.T("Nieobsługiwana jednostka pola bezwymiarowego"));
    }catch(InvalidDataException e){r.Error=e.Message;}return r;}
    string Unit(StepEntity unit,string expected,int depth=0){
        // Argument 1 must be the expected kind, e.g. .LENGTHUNIT.; SI units give m, mm or cm, and
        // only unprefixed m² or m³.
        if(depth>8)throw new InvalidDataException(L.T("Cykliczna / zbyt głęboka jednostka IFC"));if(unit.At(1).Token!="."+expected+".")throw new InvalidDataException(L.T("Niezgodny typ jednostki"));
        if(unit.Type=="IFCSIUNIT"){var prefix=unit.At(2).Missing?"":unit.At(2).Token;var name=unit.At(3).Token;
            if(expected=="LENGTHUNIT"&&name==".METRE."){if(prefix=="")return "m";if(prefix==".MILLI.")return "mm";if(prefix==".CENTI.")return "cm";}
            if(expected=="AREAUNIT"&&name==".SQUARE_METRE."&&prefix=="")return "m²";
            if(expected=="VOLUMEUNIT"&&name==".CUBIC_METRE."&&prefix=="")return "m³";
        }
        // Accepted only if the base unit resolves to plain metres; a factor of 0.3048 gives ft and
        // 0.0254 gives in, within 1e-12. depth caps how far base units are followed.
        if(unit.Type=="IFCCONVERSIONBASEDUNIT"&&expected=="LENGTHUNIT"){var measure=Get(unit.At(3).Reference);var raw=measure.At(0);var baseUnit=Get(measure.At(1).Reference);if(measure.Type=="IFCMEASUREWITHUNIT"&&raw.Values?.Count==1&&double.TryParse(raw.Values[0].Token,NumberStyles.Float,CultureInfo.InvariantCulture,out var factor)&&Unit(baseUnit,expected,depth+1)=="m"){if(Math.Abs(factor-.3048)<1e-12)return "ft";if(Math.Abs(factor-.0254)<1e-12)return "in";}}
        throw new InvalidDataException(L.T("Nieobsługiwana jednostka IFC"));
    }
    /// <summary>
    /// Field-level problems become warnings like "guid · PSet.Prop: reason" and skip the field; a
    /// project, schema or identity mismatch throws.
    /// </summary>
    public static ReturnPacket Compare(IEnumerable<byte[]> snippets,byte[] originalBytes,out List<string> warnings){
        var original=new IfcPropertyReader(originalBytes);warnings=new();var map=new Dictionary<string,Change>();
        foreach(var bytes in snippets){var fragment=new IfcPropertyReader(bytes);if(fragment.ProjectGuid!=original.ProjectGuid||fragment.Schema!=original.Schema)throw new InvalidDataException(L.T("IFC Snippet i pierwotny IFC dotyczą innego projektu lub schematu."));
            foreach(var obj in fragment.Objects.Values){StepEntity root;original.roots.TryGetValue(obj.Guid,out root);if(root==null||root.Type!=obj.Class)throw new InvalidDataException(L.T("Brak zgodnej tożsamości w źródłowym IFC: ")+obj.Guid);
                original.Objects.TryGetValue(obj.Guid,out var originalObject);foreach(var field in obj.Fields){var names=obj.Names[field.Key];var after=field.Value;IfcScalar before=null;if(originalObject!=null)originalObject.Fields.TryGetValue(field.Key,out before);
                    // A missing nominal value is not treated as a deletion; ??= keeps the first
                    // error found.
                    var error=after.Error??before?.Error;if(after.Value==null)error??=L.T("Brak wartości nominalnej — usuwanie wartości nie jest obsługiwane");
                    // A type or unit change is refused only when the source already had a value.
                    if(before?.Value!=null&&(before.Type!=after.Type||before.Unit!=after.Unit))error??=L.T("Zmiana typu / jednostki wymaga osobnej obsługi");
                    if(error!=null){warnings.Add(obj.Guid+" · "+names[0]+"."+names[1]+": "+error);continue;}
                    var change=new Change{guid=obj.Guid,elementName=obj.Name,ifcClass=obj.Class,pset=names[0],property=names[1],dataType=after.Type,after=after.Value,before=new(){present=before!=null,value=before?.Value,dataType=before?.Type},unitInfo=after.Unit==null?null:new FieldUnit{label=after.Unit,source="IFC"}};
                    // An identical repeat from another snippet overwrites; a different value, type
                    // or unit label throws.
                    if(map.TryGetValue(change.Key,out var prev)&&(!Equals(prev.after,change.after)||prev.dataType!=change.dataType||prev.unitInfo?.label!=change.unitInfo?.label))throw new InvalidDataException(L.T("Sprzeczne wartości tego samego pola w tematach BCF: ")+change.Key);map[change.Key]=change;
                }}
        }
        // Keeps new fields and values that differ by object Equals; a double 2.0 in both files is
        // no change.
        var changes=map.Values.Where(c=>!c.before.present||!Equals(c.before.value,c.after)).ToList();
        // Across objects, one PSet.property key must carry a single data type.
        if(changes.GroupBy(c=>c.FieldKey).Any(g=>g.Select(c=>c.dataType).Distinct().Count()>1))throw new InvalidDataException(L.T("Pole ma różne typy danych; podziel pakiet przed importem."));
        return new ReturnPacket{schemaVersion=2,product="BCF 3.0 / IFC Snippet",projectGuid=original.ProjectGuid,changes=changes};
    }
}

internal static class FullIfcPacketValidator
{
    internal static void Validate(ReturnPacket packet,byte[] returnedBytes,byte[] originalBytes){var original=new IfcPropertyReader(originalBytes);var returned=new IfcPropertyReader(returnedBytes);
        if(original.ProjectGuid!=packet.projectGuid||returned.ProjectGuid!=packet.projectGuid||original.Schema!=returned.Schema)throw new InvalidDataException(L.T("Pakiet, źródło i zwrócony IFC dotyczą innego projektu lub schematu."));
        // The packet class is compared case-insensitively, the two files' classes exactly. Fail
        // always throws, so old and now are safe to dereference below.
        foreach(var ch in packet.changes){var old=original.FindObject(ch.guid);var now=returned.FindObject(ch.guid);if(old==null||now==null||!string.Equals(old.Class,ch.ifcClass,StringComparison.OrdinalIgnoreCase)||old.Class!=now.Class)Fail(ch,L.T("Brak zgodnego obiektu / klasy w źródłowym lub zwróconym IFC"));
            old.Fields.TryGetValue(ch.FieldKey,out var before);now.Fields.TryGetValue(ch.FieldKey,out var after);
            if(after==null||after.Error!=null||after.Value==null)Fail(ch,L.T("Brak jednoznacznej wartości w zwróconym IFC")+(after?.Error==null?"":": "+after.Error));
            if(before!=null&&before.Error!=null)Fail(ch,L.T("Niepewne pole w źródłowym IFC: ")+before.Error);
            if((before!=null)!=ch.before.present||!SameValue(before?.Value,ch.before.value))Fail(ch,L.T("Wartość początkowa pakietu jest różna od źródłowego IFC"));
            if(!SameValue(after.Value,ch.after))Fail(ch,L.T("Propozycja pakietu jest różna od wartości w zwróconym IFC"));
            // With no dataType in the packet, the returned field must be of the text family.
            if(ch.dataType!=null?after.Type!=ch.dataType:TypedValues.Family(after.Type)!="text")Fail(ch,L.T("Typ propozycji jest różny od typu pola IFC"));
            if(ch.before.dataType!=null&&before?.Type!=ch.before.dataType)Fail(ch,L.T("Typ początkowy pakietu jest różny od źródłowego IFC"));
            if(before?.Value!=null&&(before.Type!=after.Type||before.Unit!=after.Unit))Fail(ch,L.T("Zmiana typu / jednostki istniejącego pola nie jest obsługiwana"));
            string family=TypedValues.Family(after.Type);
            // The packet unit and the returned unit are compared after NormalizeUnit.
            if(family=="length" || family=="area" || family=="volume"){if(NormalizeUnit(TypedValues.Unit(ch))!=NormalizeUnit(after.Unit))Fail(ch,L.T("Jednostka pakietu jest różna od rzeczywistej jednostki IFC"));}
            else if(ch.unitInfo!=null||ch.unitKey!=null||ch.unitID.HasValue)Fail(ch,L.T("Nieobsługiwana jednostka pola bezwymiarowego"));
        }}
    /// <summary>
    /// Two nulls match, and a null never matches a value. Strings and booleans compare by Equals;
    /// other values compare by their TypedValues.Number results.
    /// </summary>
    static bool SameValue(object left,object right){if (left == null || right == null)return left == null && right == null;if(left is string||right is string||left is bool||right is bool)return Equals(left,right);return TypedValues.Number(left)==TypedValues.Number(right);}
    /// <summary>
    /// Only these spellings are mapped, e.g. "feet" to "ft"; other labels stay as they are.
    /// </summary>
    static string NormalizeUnit(string unit){return unit switch{"foot"=>"ft","feet"=>"ft","inch"=>"in","inches"=>"in",_=>unit};}
    /// <summary>
    /// The message gives the reason, the GUID and PSet.property, followed by a fixed note that
    /// import stopped.
    /// </summary>
    static void Fail(Change change,string reason)=>throw new InvalidDataException(reason+". "+change.guid+" · "+change.pset+"."+change.property+". Import przerwany przed mapowaniem i zapisem.");
}
