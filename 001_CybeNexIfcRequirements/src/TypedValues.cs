using System;
using System.Globalization;
using System.IO;

namespace CybeNex.IfcRequirements;

internal static class TypedValues
{
    // Version 1 packets and untyped version 2 strings carry plain text.
    public static string TypeOf(Change change)=>change.dataType??"IFCLABEL";
    public static string Family(string type)=>type?.ToUpperInvariant() switch{"IFCLABEL" or "IFCTEXT" or "IFCIDENTIFIER"=>"text","IFCINTEGER"=>"integer","IFCBOOLEAN"=>"boolean","IFCREAL" or "IFCNUMERICMEASURE"=>"number","IFCLENGTHMEASURE" or "IFCPOSITIVELENGTHMEASURE"=>"length","IFCAREAMEASURE"=>"area","IFCVOLUMEMEASURE"=>"volume",_=>null};
    /// <summary>
    /// JSON numbers arrive as long or double; arrays and objects (JsonElement) fit no family. A type
    /// of no family passes any scalar here, so the row is blocked later rather than the whole file.
    /// </summary>
    public static void Validate(object value,string type){
        bool number=value is long||value is double d&&!double.IsNaN(d)&&!double.IsInfinity(d);
        // Revit integers are 32-bit, so a larger whole number could not be written.
        bool fits=Family(type) switch{"text"=>value is string,"integer"=>number&&Number(value)==Math.Truncate(Number(value))&&Number(value)>=int.MinValue&&Number(value)<=int.MaxValue,"boolean"=>value is bool,null=>value is string||value is bool||number,_=>number};
        if(!fits)throw new InvalidDataException(L.T("Wartość nie pasuje do typu pola: ")+type);
    }
    public static double Number(object value)=>value switch{long l=>l,int i=>i,double d=>d,_=>throw new InvalidDataException(L.T("Wymagana wartość liczbowa."))};
    public static string Unit(Change change)=>change.unitInfo?.label??change.unitKey;
    public static string Display(object value,Change change){
        if(value==null)return "";if(value is bool b)return b?L.T("Tak"):L.T("Nie");if(value is string s)return s;
        // Measures show their unit, so 2.5 m and 2.5 mm differ on screen.
        var family=Family(TypeOf(change));var text=Convert.ToString(value,CultureInfo.CurrentCulture);
        return (family=="length"||family=="area"||family=="volume")&&Unit(change)!=null?text+" "+Unit(change):text;
    }
}
