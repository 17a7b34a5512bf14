/*
 * Loads a returned IFC STEP file and checks it against the original IFC before trusting its change
 * list. `Load` checks the header, schema and trailer, then extracts exactly one base64 JSON change
 * set stored as a `cybeNexChangeSet` property and deserializes it into `ReturnPacket`. It then
 * validates each `Change`'s identity, names and typed values. Next it confirms that both files
 * carry the packet's single project GUID and that the original's SHA-256 equals the recorded hash.
 * Finally it passes both byte arrays to `FullIfcPacketValidator`. `CompressGuid` produces the
 * 22-character GUID form that `GuidPattern` accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace CybeNex.IfcRequirements {
 public sealed class ReturnPacket {
  /// <summary>
  /// 22 base-64 digits give 132 bits, so the leading digit carries only the top 4 bits of a 128-bit
  /// GUID and ranges 0–3.
  /// </summary>
  static readonly Regex GuidPattern=new Regex("^[0-3][0-9A-Za-z_$]{21}$");
  static readonly Regex ProjectPattern=new Regex("IFCPROJECT\\s*\\(\\s*'([0-3][0-9A-Za-z_$]{21})'",RegexOptions.IgnoreCase);
  public int schemaVersion{get;set;}
  public string product{get;set;}
  public string projectGuid{get;set;}
  public string sourceIfcSha256{get;set;}
  public string createdUtc{get;set;}
  public List<Change> changes{get;set;}
  static byte[] ReadBytes(string path){
   // The size check runs before reading and applies to both the returned and the original file.
   if(new FileInfo(path).Length>100*1024*1024)throw new InvalidDataException("Limit prototypu: 100 MB.");
   return File.ReadAllBytes(path);
  }
  public static ReturnPacket Load(string returnedPath,string originalPath){
   var rawReturned=ReadBytes(returnedPath);
   var returnedIfc=Encoding.UTF8.GetString(rawReturned);
   if(!returnedIfc.TrimStart().StartsWith("ISO-10303-21;",StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(returnedIfc,@"FILE_SCHEMA\s*\(\s*\(\s*'(IFC4|IFC2X3)'\s*\)\s*\)",RegexOptions.IgnoreCase)||!returnedIfc.TrimEnd().EndsWith("END-ISO-10303-21;",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Wymagany plik IFC4 albo IFC2x3 STEP.");
   // Only a single-value property named cybeNexChangeSet with a base64 IFCTEXT counts; zero or
   // several matches are rejected below.
   var changeSets=Regex.Matches(returnedIfc,@"IFCPROPERTYSINGLEVALUE\s*\(\s*'cybeNexChangeSet'\s*,\s*\$\s*,\s*IFCTEXT\s*\(\s*'([A-Za-z0-9+/=]+)'\s*\)\s*,\s*\$\s*\)",RegexOptions.IgnoreCase);
   if(changeSets.Count!=1)throw new InvalidDataException("Wymagany jeden pakiet zmian z edytora cybeNex.");
   // The strict `UTF8Encoding` throws on invalid byte sequences. Malformed base64 throws from
   // `Convert.FromBase64String`.
   var payload=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(changeSets[0].Groups[1].Value));
   var serializer=new JavaScriptSerializer{MaxJsonLength=100*1024*1024,RecursionLimit=32};
   var packet=serializer.Deserialize<ReturnPacket>(payload);
   if(packet==null||(packet.schemaVersion!=1&&packet.schemaVersion!=2)||packet.product!="cybeNex IFC Requirements Prototype"||!GuidPattern.IsMatch(packet.projectGuid??"")||!Regex.IsMatch(packet.sourceIfcSha256??"","^[a-f0-9]{64}$")||packet.changes==null)throw new InvalidDataException("Nieobsługiwana lub niekompletna lista zmian.");
   var ifcProjects=ProjectPattern.Matches(returnedIfc);
   // The returned IFC must declare exactly one `IFCPROJECT`, and its GlobalId must equal
   // `packet.projectGuid`.
   if(ifcProjects.Count!=1||ifcProjects[0].Groups[1].Value!=packet.projectGuid)throw new InvalidDataException("Projekt pakietu i IFC są różne.");
   var seen=new HashSet<string>();
   foreach(var change in packet.changes){
    // Duplicates are detected by `Key`, so the same element and field appearing twice is rejected.
    // The names reserved for the embedded change set cannot be targets.
    if(change==null||!GuidPattern.IsMatch(change.guid??"")||string.IsNullOrWhiteSpace(change.ifcClass)||string.IsNullOrWhiteSpace(change.pset)||change.pset.Length>255||change.pset=="cybeNex_ReturnPacket"||string.IsNullOrWhiteSpace(change.property)||change.property.Length>255||change.property=="cybeNexChangeSet"||change.after==null||change.before==null||!seen.Add(change.Key))throw new InvalidDataException("Niejednoznaczna lub nieprawidłowa zmiana.");
    // A version-2 change may omit `dataType` only for a plain string value with no unit data.
    if(packet.schemaVersion==2&&change.dataType==null&&(!(change.after is string)||change.unitInfo!=null||change.unitKey!=null||change.unitID!=null))throw new InvalidDataException("Brak typu danych pola.");
    var changeType=TypedValues.TypeOf(change);TypedValues.Validate(change.after,changeType);
    if(change.before.present&&change.before.value!=null)TypedValues.Validate(change.before.value,changeType);
    if(change.before.dataType!=null&&change.before.dataType!=changeType)throw new InvalidDataException("Zmiana typu istniejącego pola.");
    // Version 1 carries only text-family values without units.
    if(packet.schemaVersion==1&&(TypedValues.Family(changeType)!="text"||change.unitKey!=null||change.unitID!=null||change.unitInfo!=null))throw new InvalidDataException("Typowane pole wymaga pakietu wersji 2.");
   }
   // Every change sharing a `FieldKey` must have one type, because the mapping form assigns a
   // single parameter per field.
   if(packet.changes.GroupBy(c=>c.FieldKey).Any(g=>g.Select(TypedValues.TypeOf).Distinct().Count()!=1))throw new InvalidDataException("Pole ma różne typy danych.");
   var originalBytes=ReadBytes(originalPath);
   using(var sha=SHA256.Create()){
    // The hash is formatted as lowercase hex to match the `^[a-f0-9]{64}$` check on the packet.
    var actualHash=string.Concat(sha.ComputeHash(originalBytes).Select(b=>b.ToString("x2")));
    if(actualHash!=packet.sourceIfcSha256)throw new InvalidDataException("To nie jest pierwotny IFC użyty przez branżystę. Hash pliku jest inny.");
   }
   var originalProjects=ProjectPattern.Matches(Encoding.UTF8.GetString(originalBytes));
   if(originalProjects.Count!=1||originalProjects[0].Groups[1].Value!=packet.projectGuid)throw new InvalidDataException("Inny projekt w źródłowym IFC.");
   FullIfcPacketValidator.Validate(packet,rawReturned,originalBytes);
   return packet;
  }
  public static string CompressGuid(Guid guid){
   // The leading "0" stops `BigInteger` from reading a first hex digit of 8–F as a negative sign.
   var value=BigInteger.Parse("0"+guid.ToString("N"),System.Globalization.NumberStyles.HexNumber);
   var alphabet="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
   var result=new char[22];
   // Digits are filled from the right, least significant first, giving exactly 22 characters.
   for(var i=21;i>=0;i--){result[i]=alphabet[(int)(value%64)];value/=64;}
   return new string(result);
  }
 }
 public sealed class BeforeValue { public bool present{get;set;} public object value{get;set;} public object kind{get;set;} public string dataType{get;set;} public long? unitID{get;set;} }
 public sealed class FieldUnit { public string label{get;set;} public string source{get;set;} }
 public sealed class Change {
  public string guid{get;set;} public string elementName{get;set;} public string ifcClass{get;set;} public string pset{get;set;} public string property{get;set;} public BeforeValue before{get;set;} public object after{get;set;} public object kind{get;set;} public string dataType{get;set;} public string unitKey{get;set;} public long? unitID{get;set;} public FieldUnit unitInfo{get;set;}
  /// <summary>
  /// Serializing as a JSON array keeps fields distinct even when names contain separators, e.g.
  /// `["Pset_A","B"]`.
  /// </summary>
  public string FieldKey=>new JavaScriptSerializer().Serialize(new[]{pset,property});
  /// <summary>
  /// `guid` is validated to a fixed 22 characters, so concatenating it with `FieldKey` cannot
  /// collide.
  /// </summary>
  public string Key=>guid+FieldKey;
 }
}
