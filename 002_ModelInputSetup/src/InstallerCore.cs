/*
 * Installs and removes a per-year Revit add-in registration under a chosen user-data root, proving
 * ownership through a JSON receipt that records hashes of the manifest and payload files. Install
 * checks the receipt, package metadata, file hashes, assembly version and manifest template, then
 * copies the payload into a folder named from its DLL hash. It writes pending manifest and receipt
 * files, moves them live, and undoes every step it completed on failure. Uninstall gathers owned
 * files from the current receipt and receipts kept in history, backs them up, deletes only
 * hash-matching files and restores them on failure. Guard confines every target under the user
 * root.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
namespace ModelInput.Setup{
public sealed class PackageFile{public string name{get;set;}public string sha256{get;set;}}
public sealed class PackageInfo{public string product{get;set;}public int year{get;set;}public string version{get;set;}public List<PackageFile> files{get;set;}}
/// <summary>
/// Serialized as the installer receipt; manifestSha256 and the file hashes are what later runs
/// compare against to decide ownership.
/// </summary>
public sealed class Receipt{public string product{get;set;}public int year{get;set;}public string version{get;set;}public string manifestPath{get;set;}public string manifestSha256{get;set;}public string payload{get;set;}public string dllSha256{get;set;}public List<PackageFile> files{get;set;}}
public sealed class InstallerCore{
 /// <summary>
 /// Template compares the add-in's AddInId, upper-cased, against the third entry.
 /// </summary>
 internal static readonly string[] ids={"BBAF6833-936E-46FB-B36B-D5B05FD5E411","D88D3603-0ED4-49F5-8201-0E620719F42D","3DA0060F-57CA-4F02-B024-CE496184411F"};
 readonly string packageRoot,userRoot,productRoot,manifestPath,receiptPath,history;readonly int year;readonly List<string> registrationDirectories;
 readonly JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// Accepts years 2024 to 2027 inclusive; anything else fails before any path is computed.
 /// </summary>
 public InstallerCore(string packageRoot,string userRoot,int year,string commonDataRoot=null){if(year<2024||year>2027)throw new InvalidDataException("Choose Revit 2024, 2025, 2026 or 2027.");
 if(!Path.IsPathRooted(userRoot))throw new InvalidDataException("User-data path must be absolute.");
 // Trimming a trailing separator keeps Guard's prefix test exact, e.g. "C:\Data\" becomes
 // "C:\Data", so targets must start with "C:\Data\".
 this.packageRoot=Path.GetFullPath(packageRoot);this.userRoot=Path.GetFullPath(userRoot).TrimEnd(Path.DirectorySeparatorChar);this.year=year;
 productRoot=Path.Combine(this.userRoot,"cybeNex","ModelInput");
 manifestPath=Path.Combine(this.userRoot,"Autodesk","Revit","Addins",year.ToString(),"cybeNex.ModelInput.addin");
 receiptPath=Path.Combine(productRoot,"installed-"+year+".json");history=Path.Combine(productRoot,"history");
 // Both fixed targets are validated up front. The manifest's own Addins folder is always the first
 // registration directory scanned for retirements.
 Guard(manifestPath);Guard(receiptPath);registrationDirectories=new List<string>{Path.GetDirectoryName(manifestPath)};
 if(commonDataRoot!=null&&!Path.IsPathRooted(commonDataRoot))throw new InvalidDataException("Common-data path must be absolute.");
 // When the root is the current user's roaming AppData and no common root was given, the
 // machine-wide CommonApplicationData Addins folder for the same year is also scanned.
 if(commonDataRoot==null&&string.Equals(this.userRoot,Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))commonDataRoot=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
 if(commonDataRoot!=null)registrationDirectories.Add(Path.Combine(Path.GetFullPath(commonDataRoot),"Autodesk","Revit","Addins",year.ToString()));
 }
 /// <summary>
 /// Returns the SHA-256 as 64 uppercase hex characters with the dashes from BitConverter removed,
 /// e.g. bytes AB 01 give "AB-01" and then "AB01".
 /// </summary>
 public static string Hash(string path){using(var sha=SHA256.Create())using(var fs=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");}
 /// <summary>
 /// Rejects targets outside the root, including look-alike siblings such as "C:\Data2\x" for root
 /// "C:\Data". It then walks from the target up through its parents while they still start with the
 /// root, failing on any existing reparse point.
 /// </summary>
 string Guard(string path){path=Path.GetFullPath(path);if(!path.StartsWith(userRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
 throw new InvalidDataException("Installation target is outside the selected user-data directory.");
 for(string p=path;p!=null&&p.StartsWith(userRoot,StringComparison.OrdinalIgnoreCase);p=Path.GetDirectoryName(p))
 {
 if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)
 throw new InvalidDataException("Installation targets cannot contain junctions or symbolic links.");
 }
 return path;
 }
 Receipt Owned(bool allowMissingManifest=false,bool allowLegacyTarget=false){
  // Without a receipt, an existing manifest aborts unless legacy targets are allowed and the
  // retirement batch accepts it as owned. A null result means no owned installation.
  if(!File.Exists(receiptPath)){if(File.Exists(manifestPath)&&(!allowLegacyTarget||!ManifestRetirementBatch.IsOwnedOnlyFile(manifestPath)))throw new InvalidDataException("An unowned registration already exists. Nothing was overwritten.");return null;}
  var r=json.Deserialize<Receipt>(File.ReadAllText(receiptPath));
  // The receipt must match product, year and manifest path. A missing manifest is accepted only
  // when allowed, and a present one must hash to the recorded value.
  if(r==null||r.product!="cybeNex ModelInput"||r.year!=year||!string.Equals(r.manifestPath,manifestPath,StringComparison.OrdinalIgnoreCase)||(!File.Exists(manifestPath)&&!allowMissingManifest)||(File.Exists(manifestPath)&&Hash(manifestPath)!=r.manifestSha256))throw new InvalidDataException("Registration was changed outside this installer. Nothing was overwritten.");
  return r;
 }
 void ClosedHost(){
  // The process check runs only when installing into the current user's roaming AppData.
  if(!string.Equals(userRoot,Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))return;
  // Revit 2025 must report file major version 25. A process whose main module cannot be read
  // aborts rather than being assumed closed.
  foreach(var p in Process.GetProcessesByName("Revit")) using(p){int major;try{major=p.MainModule.FileVersionInfo.FileMajorPart;}
  catch{throw new InvalidOperationException("Cannot verify running Revit processes. Close Revit before installation.");}
  if(major==year-2000)throw new InvalidOperationException("Close Revit "+year+" before changing its registration.");}
 }
 PackageInfo ReadPackage(){
  var dir=Path.Combine(packageRoot,"revit",year.ToString());
  var p=json.Deserialize<PackageInfo>(File.ReadAllText(Path.Combine(dir,"package.json")));
  if(p==null||p.product!="cybeNex ModelInput"||p.year!=year||p.files==null||p.files.Count==0)throw new InvalidDataException("Invalid package metadata.");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Each entry must be non-null, unique ignoring case and one of the two allowed names. Its file
  // in the package year folder must hash to the listed value.
  foreach(var f in p.files){if(f==null||!names.Add(f.name)||(f.name!="CybeNex.IfcRequirements.dll"&&f.name!="CybeNex.IfcRequirements.deps.json"))throw new InvalidDataException("Unexpected package file.");
  if(Hash(Path.Combine(dir,f.name))!=f.sha256)throw new InvalidDataException("Package file hash mismatch: "+f.name);}
  // The DLL is always required; the deps file is required for every year except 2024.
  if(!names.Contains("CybeNex.IfcRequirements.dll")||(year!=2024&&!names.Contains("CybeNex.IfcRequirements.deps.json")))throw new InvalidDataException("Missing package file.");
  if(AssemblyName.GetAssemblyName(Path.Combine(dir,"CybeNex.IfcRequirements.dll")).Version.ToString()!=p.version)throw new InvalidDataException("Assembly version does not match metadata.");
  return p;
 }
 ManifestRetirementBatch Retirements(Receipt previous){return new ManifestRetirementBatch(registrationDirectories,manifestPath,previous!=null);}
 XmlDocument Template(){
 // DTDs are prohibited and no resolver is set, so the template cannot pull in external content.
 var doc=new XmlDocument{XmlResolver=null};
 var templatePath=Path.Combine(packageRoot,"ModelInput.addin.template");
 var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};
 using(var reader=XmlReader.Create(templatePath,settings)) doc.Load(reader);
 var addIns=doc.SelectNodes("/RevitAddIns/AddIn").Cast<XmlNode>().ToList();
 // Exactly one AddIn under a RevitAddIns root is accepted, with Type Application, the expected
 // AddInId and the exact FullClassName.
 if(doc.DocumentElement?.Name!="RevitAddIns"||addIns.Count!=1||addIns[0].Attributes?["Type"]?.Value!="Application"||addIns[0].SelectSingleNode("AddInId")?.InnerText.ToUpperInvariant()!=ids[2]||addIns[0].SelectSingleNode("FullClassName")?.InnerText!="CybeNex.IfcRequirements.ModelInputApplication")throw new InvalidDataException("The package must contain only the ModelInput Application registration.");
 return doc;
 }
 /// <summary>
 /// Runs the same receipt, package and template checks as Install and reports the result, but skips
 /// the process check, preflight and every write in this class.
 /// </summary>
 public object Plan(){var previous=Owned(false,true);var package=ReadPackage();Template();var r=Retirements(previous);return new{year,version=package.version,manifest=manifestPath,previousVersion=previous==null?null:previous.version,retirements=r.Entries,protectedAddins=r.ProtectedFiles,writes=false};}
 public object Install(){
 // Every check, the process check and the retirement preflight run before the first write.
 var previous=Owned(false,true);var package=ReadPackage();var template=Template();var retirements=Retirements(previous);ClosedHost();retirements.Preflight();
 var dllSha=package.files.Single(f=>f.name=="CybeNex.IfcRequirements.dll").sha256;
 var payload=Guard(Path.Combine(productRoot,"packages",year+"-"+package.version+"-"+dllSha.Substring(0,12)));
 var source=Path.Combine(packageRoot,"revit",year.ToString());
 // An existing payload folder is reused only when every listed file matches its hash. A new folder
 // is deleted whole if any copy fails.
 if(Directory.Exists(payload)){foreach(var f in package.files)if(Hash(Path.Combine(payload,f.name))!=f.sha256)throw new InvalidDataException("Existing immutable payload differs.");}
 else{Directory.CreateDirectory(payload);try{foreach(var f in package.files)File.Copy(Path.Combine(source,f.name),Path.Combine(payload,f.name));}catch{Directory.Delete(payload,true);throw;}}
 var id=Guid.NewGuid().ToString("N");Directory.CreateDirectory(history);Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
 // Points each Assembly element at the DLL inside the payload folder.
 foreach(XmlNode a in template.SelectNodes("/RevitAddIns/AddIn/Assembly"))a.InnerText=Path.Combine(payload,"CybeNex.IfcRequirements.dll");
 // The id suffix keeps pending files unique. The receipt records the saved pending manifest's
 // hash, which Owned later checks against the live manifest.
 var pendingManifest=Guard(manifestPath+"."+id+".pending");template.Save(pendingManifest);
 var receipt=new Receipt{product="cybeNex ModelInput",year=year,version=package.version,manifestPath=manifestPath,manifestSha256=Hash(pendingManifest),payload=payload,dllSha256=dllSha,files=package.files};
 // Written as UTF-8 without a BOM. The hash is kept so the finally step deletes the pending
 // receipt only when it is unchanged.
 var pendingReceipt=Guard(receiptPath+"."+id+".pending");File.WriteAllText(pendingReceipt,json.Serialize(receipt),new System.Text.UTF8Encoding(false));string pendingReceiptSha=Hash(pendingReceipt);
 string oldManifestBackup=Path.Combine(history,year+"-"+id+".addin.saved"),oldReceiptBackup=Path.Combine(history,year+"-"+id+".json");
 bool oldManifestMoved=false,oldReceiptMoved=false,newManifestLive=false,newReceiptLive=false;string retirementBackup=null;
 // Order: retire other manifests, back up and move the previous manifest and receipt into history,
 // then move the pending files live. The catch reverses only the steps its flags mark as done and
 // then rolls back retirements.
 try{retirementBackup=retirements.Apply(Guard(history),year,id);
 // Verified copies go to a backup folder such as "up-2025-" followed by the id's first 12
 // characters, before the live files are moved.
 if(previous!=null){BackupFiles(new[]{new KeyValuePair<string,string>(manifestPath,previous.manifestSha256),new KeyValuePair<string,string>(receiptPath,Hash(receiptPath))},"up-"+year+"-"+id.Substring(0,12));
 File.Move(Guard(manifestPath),oldManifestBackup);oldManifestMoved=true;File.Move(Guard(receiptPath),oldReceiptBackup);oldReceiptMoved=true;}
 // The receipt goes live last, so a failure here leaves no receipt pointing at an unfinished
 // manifest.
 File.Move(pendingManifest,manifestPath);newManifestLive=true;File.Move(pendingReceipt,receiptPath);newReceiptLive=true;retirements.VerifyProtected();}
 catch{if(newManifestLive)File.Move(Guard(manifestPath),Path.Combine(history,id+".failed.addin.saved"));if(newReceiptLive)File.Move(Guard(receiptPath),Path.Combine(history,id+".failed.json"));if(oldManifestMoved)File.Move(oldManifestBackup,manifestPath);if(oldReceiptMoved)File.Move(oldReceiptBackup,receiptPath);retirements.Rollback();throw;}
 finally{if(File.Exists(pendingManifest)&&Hash(pendingManifest)==receipt.manifestSha256)File.Delete(pendingManifest);if(File.Exists(pendingReceipt)&&Hash(pendingReceipt)==pendingReceiptSha)File.Delete(pendingReceipt);}
 return new{status="PASS",action="installed",year,version=package.version,dllSha256=dllSha,manifest=manifestPath,retiredManifests=retirements.Entries,retiredBackup=retirementBackup,protectedAddins=retirements.ProtectedFiles};
 }
 /// <summary>
 /// Missing files are skipped. Each existing file is hash-checked, copied as 001.saved, 002.saved
 /// and so on, checked again, and listed in inventory.json. When given, copies maps original path
 /// to backup for rollback.
 /// </summary>
 string BackupFiles(IEnumerable<KeyValuePair<string,string>> inventory,string name,IDictionary<string,string> copies=null){
 var folder=Guard(Path.Combine(history,"backups",name));Directory.CreateDirectory(folder);
 var items=new List<object>();int index=0;
 foreach(var item in inventory.Where(f=>File.Exists(f.Key))){if(Hash(Guard(item.Key))!=item.Value)throw new InvalidDataException("Owned file changed before backup: "+item.Key);var copy=Guard(Path.Combine(folder,(++index).ToString("D3")+".saved"));File.Copy(item.Key,copy);if(Hash(copy)!=item.Value)throw new IOException("Owned backup verification failed.");items.Add(new{path=item.Key,sha256=item.Value,backup=copy});if(copies!=null)copies[item.Key]=copy;}
 File.WriteAllText(Path.Combine(folder,"inventory.json"),json.Serialize(new{status="BACKED_UP",files=items}),new System.Text.UTF8Encoding(false));
 return folder;
 }
 public object Uninstall(){
 // A missing manifest is tolerated, so a partly removed installation can still be uninstalled.
 Receipt receipt=Owned(true,true);var retirements=Retirements(receipt);ClosedHost();
 List<KeyValuePair<string,string>> plan=RemovalPlan(receipt);retirements.Preflight();
 // Opening each file with no sharing fails early if another process holds it, before anything is
 // backed up or deleted.
 foreach(var item in plan)if(File.Exists(Guard(item.Key))){using(File.Open(item.Key,FileMode.Open,FileAccess.Read,FileShare.None)){}}
 string id=Guid.NewGuid().ToString("N"),retirementBackup=null,backupFolder=null;var backups=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 try{
 if(plan.Count!=0){backupFolder=BackupFiles(plan,"un-"+year+"-"+id.Substring(0,12),backups);}
 retirementBackup=retirements.Apply(Guard(history),year,id);
 // Hashes are checked again just before each delete, so a file changed after planning aborts the
 // removal.
 foreach(var item in plan)if(File.Exists(Guard(item.Key))){if(Hash(item.Key)!=item.Value)throw new InvalidDataException("Owned file changed during removal: "+Path.GetFileName(item.Key));File.Delete(item.Key);}
 retirements.VerifyProtected();}
 catch(Exception error){string preserved=null;
 foreach(var item in plan.Where(f=>backups.ContainsKey(f.Key))){
 // Does not overwrite a file that was changed after the backup. It is named in the error thrown
 // after the rollback, and the backup folder stays.
 if(File.Exists(Guard(item.Key))){if(Hash(item.Key)!=item.Value)preserved=item.Key;}
 else{Directory.CreateDirectory(Path.GetDirectoryName(item.Key));File.Copy(backups[item.Key],item.Key);}
 }
 // Rethrows the original error unless a changed file was kept, in which case an IOException naming
 // it wraps the original.
 retirements.Rollback();if(preserved!=null)throw new IOException("Changed owned file was preserved; recovery backup remains: "+preserved+". "+error.Message,error);throw;}
 List<string> warnings=new List<string>();
 // Parent folders under the product root are tried deepest first, longest path first, so children
 // empty out before their parents.
 foreach(var p in plan.Select(f=>Path.GetDirectoryName(f.Key)).Where(p=>p.StartsWith(productRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p=>p.Length))RemoveEmptyDirectory(p,warnings);
 RemoveEmptyDirectory(Path.Combine(productRoot,"packages"),warnings);
 return new{status="PASS",action=plan.Count==0&&retirements.Entries.Count==0?"not registered":"owned installation removed; recovery backups, user and other-year files preserved",year,ownedBackup=backupFolder,retiredBackup=retirementBackup,cleanupWarnings=warnings,retiredManifests=retirements.Entries,protectedAddins=retirements.ProtectedFiles};
 }
 void RemoveEmptyDirectory(string directory,List<string> warnings)
 {
  directory=Guard(directory);
  // Missing or non-empty folders are left alone. A failed delete becomes a warning, because the
  // owned files are already gone.
  if(!Directory.Exists(directory)||Directory.EnumerateFileSystemEntries(directory).Any())
  return;
  try
  {
   Directory.Delete(directory);
  }
  catch(UnauthorizedAccessException)
  {
   warnings.Add("Empty owned directory retained: "+directory);
  }
  catch(IOException)
  {
   warnings.Add("Empty owned directory retained: "+directory);
  }
 }
 internal List<KeyValuePair<string,string>> RemovalPlan(Receipt current){
 var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 var receipts=new List<KeyValuePair<string,Receipt>>();
 // The non-recursive pattern "2025-*.json" matches receipts moved into history by Install, but not
 // "<id>.failed.json" or anything under backups.
 if(Directory.Exists(Guard(history)))foreach(var p in Directory.GetFiles(history,year+"-*.json"))receipts.Add(new KeyValuePair<string,Receipt>(Guard(p),json.Deserialize<Receipt>(File.ReadAllText(Guard(p)))));
 if(current!=null)receipts.Add(new KeyValuePair<string,Receipt>(receiptPath,current));
 foreach(var item in receipts){
  var r=item.Value;if(r==null||r.product!="cybeNex ModelInput"||r.year!=year)throw new InvalidDataException("Unexpected installation receipt. Nothing was removed.");
  var inventory=RemovalInventory(r);
  if(!string.Equals(r.manifestPath,manifestPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected receipt registration.");
  var payload=Guard(r.payload);var root=Guard(Path.Combine(productRoot,"packages"));
  // The payload must be a direct child of the packages folder, and its name must start with the
  // receipt's year and a dash.
  if(!string.Equals(Path.GetDirectoryName(payload),root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(payload).StartsWith(year+"-",StringComparison.Ordinal))throw new InvalidDataException("Unexpected owned payload directory.");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var f in inventory){if(f==null||!names.Add(f.name)||(f.name!="CybeNex.IfcRequirements.dll"&&f.name!="CybeNex.IfcRequirements.deps.json"))throw new InvalidDataException("Unexpected owned file.");AddRemoval(files,Path.Combine(payload,f.name),f.sha256);}
  if(!names.Contains("CybeNex.IfcRequirements.dll")||inventory.Single(f=>f.name=="CybeNex.IfcRequirements.dll").sha256!=r.dllSha256)throw new InvalidDataException("Invalid payload inventory.");
  // Checked against files gathered so far, including other receipts sharing this payload. Any
  // unlisted entry aborts the whole removal.
  if(Directory.Exists(payload)&&Directory.EnumerateFileSystemEntries(payload).Any(path=>!files.ContainsKey(Path.GetFullPath(path))))throw new InvalidDataException("Unrecognised payload files were preserved. Nothing was removed.");
  // A history receipt "history\2025-<id>.json" maps to its saved manifest
  // "history\2025-<id>.addin.saved", the names Install gives them.
  string manifestBackup=item.Key==receiptPath?manifestPath:Path.ChangeExtension(item.Key,".addin.saved");
  AddRemoval(files,manifestBackup,r.manifestSha256);AddRemoval(files,item.Key,Hash(item.Key));
 }
 // Live manifest and receipt come last, and the receipt after the manifest, so ownership records
 // outlive the files they describe.
 return files.Where(f=>f.Key!=manifestPath&&f.Key!=receiptPath).Concat(files.Where(f=>f.Key==manifestPath)).Concat(files.Where(f=>f.Key==receiptPath)).ToList();
 }
 /// <summary>
 /// Receipts without a file list fall back to the DLL alone for 2024. Other years work only for two
 /// exact version, year and DLL hash combinations, which gain a fixed deps entry.
 /// </summary>
 static List<PackageFile> RemovalInventory(Receipt receipt){
 if(receipt.files!=null&&receipt.files.Count!=0)return receipt.files;
 var files=new List<PackageFile>{new PackageFile{name="CybeNex.IfcRequirements.dll",sha256=receipt.dllSha256}};
 if(receipt.year==2024)return files;
 bool knownLegacy=receipt.version=="0.5.4.0"&&((receipt.year==2025&&receipt.dllSha256=="01B402C7046EAD7909041E6E85A69771F308885A46D32690D5D7D2277B48C320")||(receipt.year==2026&&receipt.dllSha256=="8EAF2B67A15988AF5BA2F1961039E0EDBD44EC1ED2B9BAC2CF9D66C3DD4939D4"));
 if(!knownLegacy)throw new InvalidDataException("Unknown legacy payload inventory. Files were preserved; use the matching original package for reviewed cleanup.");
 files.Add(new PackageFile{name="CybeNex.IfcRequirements.deps.json",sha256="CEC9D528F6EC118391D809EDB64DA44A43A90B483E6FB3C2C055CBFDE44A6B95"});
 return files;
 }
 /// <summary>
 /// Needs a 64-hex-digit hash. An existing file with another hash, or a path claimed with two
 /// different hashes, aborts; a duplicate with the same hash merges.
 /// </summary>
 void AddRemoval(Dictionary<string,string> files,string path,string hash){path=Guard(path);if(string.IsNullOrEmpty(hash)||hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid owned file hash.");if(File.Exists(path)&&Hash(path)!=hash)throw new InvalidDataException("Changed owned file was preserved: "+Path.GetFileName(path));string value;if(files.TryGetValue(path,out value)&&value!=hash)throw new InvalidDataException("Conflicting file ownership.");files[path]=hash;}
}}
