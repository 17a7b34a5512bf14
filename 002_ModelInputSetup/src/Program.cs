using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
namespace ModelInput.Setup{
static class Program{
 const string Usage="Usage: ModelInputSetup plan|install|uninstall --year <2024-2027> [--package DIR] [--user-data DIR] [--common-data DIR]";
 static int Main(string[] args){var json=new JavaScriptSerializer();
 try{var o=new Dictionary<string,string>();for(int i=1;i+1<args.Length;i+=2)o[args[i]]=args[i+1];string v;int year;
 // An unknown option is refused rather than ignored, so a mistyped --user-data cannot reach the real profile.
 if(args.Length%2==0||o.Keys.Except(new[]{"--year","--package","--user-data","--common-data"}).Any()||!o.TryGetValue("--year",out v)||!int.TryParse(v,out year))throw new ArgumentException(Usage);
 // The package defaults to the setup's own folder, where the build lays it out.
 var core=new InstallerCore(o.TryGetValue("--package",out v)?v:AppDomain.CurrentDomain.BaseDirectory,o.TryGetValue("--user-data",out v)?v:Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),year,o.TryGetValue("--common-data",out v)?v:null);
 object result=args[0]=="plan"?core.Plan():args[0]=="install"?core.Install():args[0]=="uninstall"?core.Uninstall():throw new ArgumentException(Usage);
 Console.WriteLine(json.Serialize(result));return 0;}
 catch(Exception e){Console.WriteLine(json.Serialize(new{status="FAIL",error=e.Message}));return 1;}
 }
}}
