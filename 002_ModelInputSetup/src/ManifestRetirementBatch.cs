using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
namespace ModelInput.Setup{
/// <summary>
/// Removes ModelInput's entries from the other manifests of the registration folders. Other vendors'
/// entries stay, and every manifest without a ModelInput entry is only watched.
/// </summary>
public sealed class ManifestRetirementBatch{
 public List<RetiredManifest> Entries{get;}=new List<RetiredManifest>();public List<string> ProtectedFiles{get;}=new List<string>();
 readonly Dictionary<string,string> protectedHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 public ManifestRetirementBatch(IEnumerable<string> registrationDirectories,string manifestPath,bool hasReceipt){
 foreach(var path in registrationDirectories.Where(Directory.Exists).SelectMany(d=>Directory.GetFiles(d,"*.addin")).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)){
  // With a receipt the live manifest is InstallerCore's to replace or remove.
  if(hasReceipt&&string.Equals(path,manifestPath,StringComparison.OrdinalIgnoreCase))continue;
  var original=File.ReadAllBytes(path);var doc=Load(original);var ours=doc==null?new List<XmlNode>():Ours(doc);
  if(ours.Count==0){ProtectedFiles.Add(path);protectedHashes[path]=Hash(original);continue;}
  var e=new RetiredManifest{path=path,sha256=Hash(original),removedEntries=ours.Count,preservedEntries=doc.SelectNodes("/RevitAddIns/AddIn").Count-ours.Count,Original=original};
  foreach(var n in ours)n.ParentNode.RemoveChild(n);
  if(e.preservedEntries>0){using(var ms=new MemoryStream()){doc.Save(ms);e.Replacement=ms.ToArray();}e.replacementSha256=Hash(e.Replacement);}
  Entries.Add(e);}
 }
 /// <summary>
 /// False for a file without entries or one that does not parse: neither is ModelInput's to replace.
 /// </summary>
 public static bool IsOwnedOnlyFile(string path){var doc=Load(File.ReadAllBytes(path));if(doc==null)return false;int all=doc.SelectNodes("/RevitAddIns/AddIn").Count;return all>0&&Ours(doc).Count==all;}
 // Same reader settings as InstallerCore.Template. A file that does not parse is left to its owner.
 static XmlDocument Load(byte[] bytes){var doc=new XmlDocument{XmlResolver=null,PreserveWhitespace=true};
 try{using(var reader=XmlReader.Create(new MemoryStream(bytes),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))doc.Load(reader);return doc;}catch(XmlException){return null;}}
 static List<XmlNode> Ours(XmlDocument doc){return doc.SelectNodes("/RevitAddIns/AddIn").Cast<XmlNode>().Where(n=>{Guid g;return Guid.TryParse(n.SelectSingleNode("AddInId")?.InnerText,out g)&&InstallerCore.ids.Contains(g.ToString().ToUpperInvariant());}).ToList();}
 static string Hash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
 public void Preflight(){foreach(var e in Entries){if(!File.Exists(e.path)||InstallerCore.Hash(e.path)!=e.sha256)throw new InvalidDataException("Add-in manifest changed after planning. Nothing was overwritten: "+e.path);using(File.Open(e.path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}}
 public string Apply(string history,int year,string id){if(Entries.Count==0)return null;
 var folder=Path.Combine(history,"backups","re-"+year+"-"+id.Substring(0,12));Directory.CreateDirectory(folder);int index=0;
 // Every original is copied and its copy hash-checked before any manifest changes.
 foreach(var e in Entries){var copy=Path.Combine(folder,(++index).ToString("D3")+".saved");File.Copy(e.path,copy);if(InstallerCore.Hash(copy)!=e.sha256)throw new IOException("Retirement backup verification failed.");e.backup=copy;}
 File.WriteAllText(Path.Combine(folder,"inventory.json"),new JavaScriptSerializer().Serialize(new{status="BACKED_UP",files=Entries}),new UTF8Encoding(false));
 // Applied is set first, so that Rollback also restores a file whose change failed halfway.
 foreach(var e in Entries){e.Applied=true;if(e.Replacement==null){File.Delete(e.path);continue;}e.Pending=e.path+"."+id+".pending";File.WriteAllBytes(e.Pending,e.Replacement);File.Replace(e.Pending,e.path,null);}
 return folder;
 }
 public void VerifyProtected(){foreach(var p in protectedHashes)if(!File.Exists(p.Key)||InstallerCore.Hash(p.Key)!=p.Value)throw new InvalidDataException("Another add-in registration changed during the change: "+p.Key);}
 public void Rollback(){foreach(var e in Entries){if(e.Applied)File.WriteAllBytes(e.path,e.Original);if(e.Pending!=null&&File.Exists(e.Pending))File.Delete(e.Pending);}}
}}
