/*
 * Installs, upgrades and uninstalls a per-user desktop application under
 * LocalApplicationData\Programs, and can also run an elevated network-service step and a scripted
 * check of the whole lifecycle. Main passes the arguments to Run, which sets the static flags and
 * the target, regName and shortcutName fields; every later method reads these, so they must be set
 * before Install or Uninstall runs. Install extracts an embedded zip into a staging folder, checks
 * it against the manifest hashes and swaps it into place. It then writes the uninstall registry
 * entry and the shortcuts, pushing an undo action for each change onto a stack that is replayed in
 * reverse if any step throws. Uninstall reads the same manifest so that it deletes only the listed
 * files, then removes the owned shortcuts and the registry entry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
static class Setup
{
 /// <summary>
 /// TestSuffix is appended to shortcut names in test mode. FormerShortcutName is an older shortcut
 /// name that install moves away and uninstall deletes, but only when the shortcut points at this
 /// app.
 /// </summary>
 const string Product="ValsaNo05", DisplayName="syvezo", TestSuffix=" 测试", FormerShortcutName="syvezo 0.5";
 /// <summary>
 /// Written into app.marker on every install. ValidateExisting refuses any existing target whose
 /// marker text differs, so changing this string makes every earlier install look foreign.
 /// </summary>
 const string Marker="dorlarex-standalone05-application-v1";
 /// <summary>
 /// Thrown from injected callbacks in VerifyRelease so that the expected failure can be caught by
 /// type and told apart from real errors.
 /// </summary>
 internal sealed class RollbackTestFailure:Exception{}
 static string Local{get{return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);}}
 static string Exe{get{return Assembly.GetExecutingAssembly().Location;}}
 /// <summary>
 /// The reparse-point attribute covers both symbolic links and junctions. GetAttributes throws for
 /// a missing path, so callers check existence first.
 /// </summary>
 static bool IsLink(string path){return(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;}
 static bool RuntimePresent(){
  foreach(var hive in new RegistryHive[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})
   foreach(var view in new RegistryView[]{RegistryView.Registry32,RegistryView.Registry64})
    using(RegistryKey root=RegistryKey.OpenBaseKey(hive,view))
    using(RegistryKey key=root.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")){
     Version v;
     if(key!=null && Version.TryParse(Convert.ToString(key.GetValue("pv")),out v) && v>new Version(0,0,0,0)) return true;
    }
  return false;
 }
 /// <summary>
 /// Static state shared by every method and set by Run or VerifyRelease. test moves the install to
 /// a separate folder, registry name and shortcut names.
 /// </summary>
 static bool test, silent, uninstall, serviceOnly, serviceRemove;
 static string target, regName, shortcutName;
 /// <summary>
 /// Requires that path is exactly the expected install folder. It then rejects a link in any
 /// existing ancestor, so writes cannot be redirected outside that folder.
 /// </summary>
 static void CheckPath(string path){
  string expected=Path.GetFullPath(Path.Combine(Local,"Programs",test?"ValsaNo05Test":Product)), actual=Path.GetFullPath(path);
   // Trailing backslashes are trimmed, so "...\ValsaNo05\" and "...\ValsaNo05" compare equal.
   if(!string.Equals(actual.TrimEnd('\\'),expected.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new Exception("安装路径校验失败");
  // GetDirectoryName returns null at the drive root, which ends the walk upward.
  for(string dir=path; !string.IsNullOrEmpty(dir); dir=Path.GetDirectoryName(dir)) if(Directory.Exists(dir) && IsLink(dir))throw new Exception("安装路径不能包含目录链接");
 }
 /// <summary>
 /// Embedded quotes are stripped before wrapping, so a path cannot close the quoted argument early
 /// inside UninstallString.
 /// </summary>
 static string Quote(string value){return "\""+value.Replace("\"","")+"\"";}
 static void DeleteFile(string path){
  for(int retry=0;;retry++){
   try{File.Delete(path);return;}
   catch(IOException ex){
    // The low 16 bits hold the Win32 code: 32 and 33 are sharing and lock violations. Only these
    // are retried, for ten attempts with nine 200 ms waits (about 1.8 s). Any other IO error is
    // rethrown at once.
    int code=ex.HResult&0xffff;
    if((code!=32 && code!=33) || retry>=9) throw;
    Thread.Sleep(200);
   }
  }
 }
 /// <summary>
 /// Returns lowercase hex SHA-256, the same format as the manifest values. VerifyRelease uses it to
 /// compare files before and after each step.
 /// </summary>
 internal static string FileDigest(string path){
  using(FileStream s=File.OpenRead(path))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();
 }
 static bool IsAdministrator(){using(var identity=WindowsIdentity.GetCurrent())return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}
 /// <summary>
 /// An elevated caller calls NetworkServiceSetup directly. Otherwise the method relaunches this exe
 /// through the runas verb with the matching service flag, --silent and the caller's SID, waits for
 /// it, and turns a nonzero exit code into an IOException.
 /// </summary>
 static void ServiceTask(bool remove){
  if(IsAdministrator()){if(remove)NetworkServiceSetup.Uninstall();else NetworkServiceSetup.Install(ValidatePayload);return;}
  string sid; using(var identity=WindowsIdentity.GetCurrent())sid=identity.User.Value;
  string task=remove?"--network-service-remove":"--network-service-only";
  var start=new ProcessStartInfo(Exe,task+" --silent --owner-sid "+sid){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
  try{using(var p=Process.Start(start)){ if(p==null)throw new IOException("Windows 未启动网络服务安装程序。"); p.WaitForExit(); if(p.ExitCode!=0)throw new IOException("网络服务操作失败，请检查管理员权限后重试。"); }}
  catch(Win32Exception ex){if(ex.NativeErrorCode==1223)throw new IOException("已取消网络服务的管理员授权。",ex);throw;}
 }
 /// <summary>
 /// Only processes whose main module is the installed exe count, so same-named copies elsewhere are
 /// ignored; processes whose module cannot be read are skipped. A running app is asked to exit with
 /// --quit, then polled 40 times at 250 ms (10 s) before the method fails.
 /// </summary>
 static void StopApp(){
  string exe=Path.Combine(target,"ValsaNo05.exe");
  if(!File.Exists(exe))return;
  bool running=false;
  foreach(var p in Process.GetProcessesByName(Product))try{if(string.Equals(p.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase))running=true;}catch{}finally{p.Dispose();}
  if(!running)return;
  using(Process p=Process.Start(new ProcessStartInfo(exe,"--quit"){UseShellExecute=false,CreateNoWindow=true})) p.WaitForExit(10000);
  for(int i=0;i<40;i++){
   bool found=false;
   foreach(var p in Process.GetProcessesByName(Product))try{if(string.Equals(p.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase))found=true;}catch{}finally{p.Dispose();}
   if(!found)return;
   Thread.Sleep(250);
  }
  throw new Exception("快连连仍在运行，请退出后重试。");
 }
 /// <summary>
 /// Resolves to the Desktop or the Start menu Programs folder. name defaults to the current
 /// shortcutName.
 /// </summary>
 static string ShortcutPath(bool desktop,string name=null){
  return Path.Combine(Environment.GetFolderPath(desktop?Environment.SpecialFolder.DesktopDirectory:Environment.SpecialFolder.Programs),(name??shortcutName)+".lnk");
 }
 static string FormerShortcutPath(bool desktop){
  return ShortcutPath(desktop,FormerShortcutName+(test?TestSuffix:""));
 }
 /// <summary>
 /// True only for a real .lnk file, not a link, whose target is the installed exe. This keeps
 /// install and uninstall from touching shortcuts that belong to something else. Both COM objects
 /// are released even if reading the target throws.
 /// </summary>
 static bool ShortcutTargetsApp(string path){
  if(!File.Exists(path) || IsLink(path))return false;
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")), link=null;
  try{link=shell.CreateShortcut(path);return string.Equals((string)link.TargetPath,Path.Combine(target,"ValsaNo05.exe"),StringComparison.OrdinalIgnoreCase);}
  finally{if(link!=null)Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);}
 }
 /// <summary>
 /// CreateShortcut opens an existing .lnk or starts a new one, so Save overwrites any shortcut
 /// already at path.
 /// </summary>
 static void Shortcut(string path){
  dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  dynamic link = shell.CreateShortcut(path);
  link.TargetPath = Path.Combine(target, "ValsaNo05.exe");
  link.WorkingDirectory = target;
  link.Description = DisplayName;
  link.IconLocation = Path.Combine(target, "ValsaNo05.exe") + ",0";
  link.Save();
  Marshal.FinalReleaseComObject(link);
  Marshal.FinalReleaseComObject(shell);
 }
 /// <summary>
 /// Writes the Add/Remove Programs entry under HKCU. It must run after the files are in target,
 /// because EstimatedSize sums the files in that folder.
 /// </summary>
 static void Register(){
  using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistrationPath)){
   k.SetValue("DisplayName", shortcutName);
   k.SetValue("DisplayVersion", ProductInfo.Version);
   k.SetValue("Publisher", DisplayName);
   k.SetValue("InstallLocation", target);
   k.SetValue("DisplayIcon", Path.Combine(target, "ValsaNo05.exe"));
   // Both uninstall commands call Uninstall.exe inside target and carry --test in test mode, so
   // the matching install is removed.
   k.SetValue("UninstallString", Quote(Path.Combine(target, "Uninstall.exe")) + " --uninstall" + (test ? " --test" : ""));
   k.SetValue("QuietUninstallString", Quote(Path.Combine(target, "Uninstall.exe")) + " --uninstall --silent" + (test ? " --test" : ""));
   k.SetValue("NoModify", 1, RegistryValueKind.DWord);
   k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
   // Estimate returns bytes and this value is in KB. For example, 5,242,880 bytes gives 5120.
   k.SetValue("EstimatedSize", Estimate(target) / 1024, RegistryValueKind.DWord);
  }
 }
 static string RegistrationPath{get{return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+regName;}}
 /// <summary>
 /// Snapshots the entry's current values and returns a delegate that restores them; if no key
 /// exists yet, the delegate deletes the whole key. The snapshot is taken when the method is
 /// called, so Install calls it before Register. Environment names are not expanded, so expandable
 /// strings round-trip unchanged.
 /// </summary>
 static Action RestoreRegistration(){
  using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistrationPath)){
   if(key==null)return delegate{Registry.CurrentUser.DeleteSubKeyTree(RegistrationPath,false);};
   var values=new Dictionary<string,Tuple<object,RegistryValueKind>>(StringComparer.OrdinalIgnoreCase);
   foreach(var name in key.GetValueNames())values[name]=Tuple.Create(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames),key.GetValueKind(name));
   return delegate{
    using(RegistryKey write=Registry.CurrentUser.CreateSubKey(RegistrationPath)){
     // Values added after the snapshot are deleted, then each original value is rewritten with its
     // original kind.
     foreach(var name in write.GetValueNames())if(!values.ContainsKey(name))write.DeleteValue(name,false);
     foreach(var pair in values)write.SetValue(pair.Key,pair.Value.Item1,pair.Value.Item2);
    }
   };
  }
 }
 /// <summary>
 /// Must be called before the new file is written. An absent file gets an undo that deletes
 /// whatever is created at path. An existing file is moved to a unique .backup- name and recorded
 /// in backups; its undo deletes the new file and moves the backup back.
 /// </summary>
 static void PreserveFile(string path,Stack<Action> rollback,List<string> backups){
  if(Directory.Exists(path)||File.Exists(path)&&IsLink(path))throw new IOException("安装元数据路径不能指向目录或链接。");
  if(!File.Exists(path))rollback.Push(delegate(){DeleteFile(path);});
  else{
   string backup=path+".backup-"+Guid.NewGuid().ToString("N");
   File.Move(path,backup);backups.Add(backup);rollback.Push(delegate(){DeleteFile(path);File.Move(backup,path);});
  }
 }
 static int Estimate(string dir){
  long total=0;
  foreach(string file in Directory.GetFiles(dir,"*",SearchOption.AllDirectories)) total+=new FileInfo(file).Length;
  // Clamps the total so the cast cannot overflow.
  return (int)Math.Min(int.MaxValue,total);
 }
 static void ValidateExisting(){
  // A missing target passes. An existing one must contain app.marker with exactly the Marker text.
  if(Directory.Exists(target) && (!File.Exists(Path.Combine(target,"app.marker")) || File.ReadAllText(Path.Combine(target,"app.marker"))!=Marker))throw new Exception("安装位置已有其他文件，请勿覆盖。");
 }
 /// <summary>
 /// The manifest maps relative paths to lowercase SHA-256 hex, and it must list both executables.
 /// Each entry must resolve inside dir and hash to its listed value.
 /// </summary>
 static void ValidatePayload(string dir){
  var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(dir,"manifest.json")));
  if(!manifest.ContainsKey("ValsaNo05.exe") || !manifest.ContainsKey("Uninstall.exe"))throw new Exception("安装清单不完整");
  // Comparing against dir plus a separator rejects "..\" escapes and also sibling folders that
  // share a prefix, such as "C:\A" versus "C:\AB\x".
  foreach(var item in manifest){string path=Path.GetFullPath(Path.Combine(dir,item.Key));if(!path.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("安装清单路径错误");
   using(var f=File.OpenRead(path))using(var sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();if(hash!=item.Value)throw new Exception("安装文件校验失败，请重新下载安装包。");}}
 }
 /// <summary>
 /// Deletes only the manifest entries, manifest.json and app.marker, so unlisted files survive and
 /// keep their folders.
 /// </summary>
 static void RemoveInstalledFiles(string dir){
  var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(dir,"manifest.json")));
  var names=new List<string>(manifest.Keys);names.Add("manifest.json");names.Add("app.marker");
  // The parent walk stops once the path is shorter than dir, so dir itself is the last folder
  // checked for a link.
  foreach(string name in names){string path=Path.GetFullPath(Path.Combine(dir,name));if(!path.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("卸载清单路径错误");for(string parent=Path.GetDirectoryName(path);parent.Length>=dir.Length;parent=Path.GetDirectoryName(parent)){if(Directory.Exists(parent)&&IsLink(parent))throw new Exception("检测到目录链接，已停止卸载");}if(File.Exists(path)){if(IsLink(path))throw new Exception("检测到文件链接，已停止卸载");File.Delete(path);}}
  RemoveEmptyDirectories(dir);
 }
 /// <summary>
 /// Depth-first: the method does not descend into links, and it deletes dir itself, the root
 /// included, when it ends up empty.
 /// </summary>
 static void RemoveEmptyDirectories(string dir){
  foreach(string child in Directory.GetDirectories(dir)) if(!IsLink(child))RemoveEmptyDirectories(child);
  if(Directory.GetFileSystemEntries(dir).Length==0)Directory.Delete(dir);
 }
 /// <summary>
 /// beforeService runs after the files, registry and shortcuts have changed but before the service
 /// and preferences steps, so VerifyRelease can force a failure at that point.
 /// </summary>
 static void Install(Action beforeService=null){
  Console.WriteLine("install: requirements");
  if(!Environment.Is64BitOperatingSystem)throw new Exception("快连连需要 64 位 Windows 10 或 Windows 11。");
  if(!RuntimePresent()){
   if(!silent && MessageBox.Show("需要安装微软 WebView2 运行库。现在打开微软官方下载页面？",DisplayName,MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
   throw new Exception("请安装 WebView2 运行库后重新安装快连连。");
  }
  Console.WriteLine("install: target validation");
  CheckPath(target);ValidateExisting();StopApp();
  // Staging and backup folders sit beside target with random suffixes, so the moves stay on one
  // volume and never collide with leftovers from earlier runs.
  string staging=target+".staging-"+Guid.NewGuid().ToString("N");
  string backup=target+".backup-"+Guid.NewGuid().ToString("N");
  // installed means a previous install was moved to backup, and it adds --upgrade-preferences
  // later.
  bool installed=false;var rollback=new Stack<Action>();var preserved=new List<string>();
  Console.WriteLine("install: create staging directory");
  Directory.CreateDirectory(staging);
  try{
   using(Stream zip=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){
    if(zip==null)throw new Exception("安装包不完整");
    using(ZipArchive archive=new ZipArchive(zip,ZipArchiveMode.Read))foreach(ZipArchiveEntry entry in archive.Entries){
    string outPath=Path.GetFullPath(Path.Combine(staging,entry.FullName));
    // Each entry is checked before extraction, including directory entries, so no entry can write
    // outside staging.
    if(!outPath.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("安装文件路径不正确");
    if(entry.FullName.EndsWith("/"))continue;
    Directory.CreateDirectory(Path.GetDirectoryName(outPath));entry.ExtractToFile(outPath);
   }}
   ValidatePayload(staging);
   // Writing the marker in staging makes it arrive with the files, so the next ValidateExisting
   // accepts this folder.
   File.WriteAllText(Path.Combine(staging,"app.marker"),Marker);
   // Undo order matters: pop order restores the registry, removes the new files, then moves the
   // backup back. Because RemoveInstalledFiles deletes target once it is empty, the final
   // Directory.Move can succeed.
   if(Directory.Exists(target)){Directory.Move(target,backup);installed=true;rollback.Push(delegate(){Directory.Move(backup,target);});}
   Directory.Move(staging,target);
   rollback.Push(delegate(){RemoveInstalledFiles(target);});
   rollback.Push(RestoreRegistration());
   Register();
   // Handles the desktop first, then the Start menu. Passing a former-name shortcut to
   // PreserveFile moves it aside, which removes it during upgrade; a failure puts it back.
   foreach(bool desktop in new[]{true,false}){
    string shortcut=ShortcutPath(desktop);PreserveFile(shortcut,rollback,preserved);Shortcut(shortcut);
    string formerShortcut=FormerShortcutPath(desktop); if(ShortcutTargetsApp(formerShortcut))PreserveFile(formerShortcut,rollback,preserved);
   }
   // Test mode skips the delivery package, the service and the preferences.
   if(!test)SaveDeliveryPackage(rollback,preserved);
   if(beforeService!=null)beforeService();
   if(!test){
    ServiceTask(false);
    var preferences=new ProcessStartInfo(Path.Combine(target,"ValsaNo05.exe"),"--initialize-preferences"+(installed?" --upgrade-preferences":"")){UseShellExecute=false,CreateNoWindow=true};using(var p=Process.Start(preferences)){p.WaitForExit();if(p.ExitCode!=0)throw new IOException("初始化快连连设置失败");}
   }
  }
  catch(Exception ex){
   // Every undo runs even if some fail, and staging is deleted only within its own tree. If any
   // cleanup fails, the original error is placed first in the AggregateException; otherwise it is
   // rethrown with its stack.
   var cleanupErrors=new List<Exception>();
   while(rollback.Count>0)try{rollback.Pop()();}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}
   try{if(Directory.Exists(staging))DeleteOwnedTree(staging,Path.GetFullPath(staging));}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}
   if(cleanupErrors.Count>0){cleanupErrors.Insert(0,ex);throw new IOException("安装未完成，部分原文件无法自动恢复。",new AggregateException(cleanupErrors));}
   throw;
  }
  // After success, the old install's listed files and each backup are removed best-effort; the new
  // install already stands.
  if(installed){try{RemoveInstalledFiles(backup);}catch{}}
  foreach(string path in preserved)try{DeleteFile(path);}catch{}
 }
 static void SaveDeliveryPackage(Stack<Action> rollback,List<string> backups){
  string root=Path.Combine(Local,Product,"updates");
  for(string dir=root;!string.IsNullOrEmpty(dir);dir=Path.GetDirectoryName(dir)) if(Directory.Exists(dir)&&IsLink(dir))throw new Exception("独立更新目录不能包含链接");
  Directory.CreateDirectory(root);string fileName="LANBETOR-"+ProductInfo.Version+"-"+ProductInfo.InstallerVariant+".exe";string path=Path.Combine(root,fileName);
  if(File.Exists(path)&&IsLink(path))throw new Exception("独立安装包路径不能包含链接");
  string packageHash=FileDigest(Exe);
  // The copy is skipped when the installer already runs from that path; the length is then read
  // from the existing file.
  if(!string.Equals(Exe,path,StringComparison.OrdinalIgnoreCase)){PreserveFile(path,rollback,backups);File.Copy(Exe,path);}
  var metadata=new Dictionary<string,object>{{"product",Product},{"channel",ProductInfo.Channel},{"version",ProductInfo.Version},{"filename",fileName},{"bytes",new FileInfo(path).Length},{"sha256",packageHash}};
  string metadataPath=Path.Combine(root,"standalone-release.json");
  PreserveFile(metadataPath,rollback,backups);
  // UTF8Encoding(false) writes no byte-order mark.
  File.WriteAllText(metadataPath,new JavaScriptSerializer().Serialize(metadata),new UTF8Encoding(false));
 }
 /// <summary>
 /// Each directory must equal root or lie under it and must not be a link, and file links abort the
 /// walk. Files go first, then subfolders recursively, then the folder itself.
 /// </summary>
 static void DeleteOwnedTree(string dir,string root){
  string full=Path.GetFullPath(dir);if((full!=root && !full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))||IsLink(dir))throw new Exception("目录校验失败");
  foreach(string file in Directory.GetFiles(dir)){if(IsLink(file))throw new Exception("检测到文件链接，已停止卸载");File.Delete(file);}
  foreach(string child in Directory.GetDirectories(dir))DeleteOwnedTree(child,root);Directory.Delete(dir);
 }
 /// <summary>
 /// The app's --cleanup must succeed before the service is removed or any file is deleted. Owned
 /// shortcuts are collected first, then deleted after the files.
 /// </summary>
 static void Uninstall(){
  CheckPath(target);ValidateExisting();StopApp();
  string exe=Path.Combine(target,"ValsaNo05.exe");
  if(!test&&File.Exists(exe)){
   var cleanup=new ProcessStartInfo(exe,"--cleanup"){UseShellExecute=false,CreateNoWindow=true};
   using(var process=Process.Start(cleanup)){
    process.WaitForExit(10000);
    // A timeout leaves HasExited false, so the uninstall stops with nothing removed.
    if(!(process.HasExited&&process.ExitCode==0))throw new Exception("网络设置清理未完成，请重试卸载。");
   }
  }
  if(!test)ServiceTask(true);
  var owned=new List<string>();
  foreach(bool desktop in new[]{false,true}){string shortcut=ShortcutPath(desktop);if(ShortcutTargetsApp(shortcut))owned.Add(shortcut);string former=FormerShortcutPath(desktop);if(ShortcutTargetsApp(former))owned.Add(former);}
  if(Directory.Exists(target))RemoveInstalledFiles(target);
  foreach(string shortcut in owned)DeleteFile(shortcut);
  Registry.CurrentUser.DeleteSubKeyTree(RegistrationPath, false);
  // Removes the Run value named after Product; a missing key or value is ignored.
  if(!test)using(RegistryKey run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))if(run!=null)run.DeleteValue(Product,false);
 }
 /// <summary>
 /// Returns 0 or 1. On failure it writes the full exception to a log under Local\Product, with a
 /// separate name in test mode; logging is best-effort, and a dialog is shown unless silent.
 /// </summary>
 static int Execute()
 {
  try
  {if(serviceOnly||serviceRemove){if(!IsAdministrator())throw new UnauthorizedAccessException("需要管理员授权安装或卸载网络服务。");if(serviceRemove)NetworkServiceSetup.Uninstall();else NetworkServiceSetup.Install(ValidatePayload);}else if(uninstall)Uninstall();else Install();return 0;}
  catch(Exception ex)
  {ReportError(ex);try{string dir=Path.Combine(Local,Product);Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,test?"setup-test-error.log":"setup-error.log"),ex.ToString());}catch{}if(!silent)MessageBox.Show(ex.Message,DisplayName,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
 }
 /// <summary>
 /// Serializes five per-user proxy values, null when the key is missing, so two snapshots can be
 /// compared by string equality.
 /// </summary>
 static string ProxySnapshot(){
  using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
  {var values=new Dictionary<string,object>();foreach(string name in new[]{"ProxyEnable","ProxyServer","ProxyOverride","AutoConfigURL","AutoDetect"})values[name]=key==null?null:key.GetValue(name);return new JavaScriptSerializer().Serialize(values);}
 }
 /// <summary>
 /// Requires admin rights. It first removes the service, installs it twice and tests its rollback,
 /// then switches to test mode for the app lifecycle.
 /// </summary>
 static int VerifyRelease(){
  try{
   if(!IsAdministrator())throw new UnauthorizedAccessException("安装生命周期验证需要沙盒管理员权限。");
   string proxyBefore=ProxySnapshot();
   NetworkServiceSetup.Uninstall();NetworkServiceSetup.Install(ValidatePayload);NetworkServiceSetup.Install(ValidatePayload);
   NetworkServiceSetup.VerifyRollback(ValidatePayload,delegate(){throw new RollbackTestFailure();});
   // Run returns before setting these fields on this path, so they are set here before Install or
   // Uninstall reads them.
   test=true;silent=true;
   target=Path.Combine(Local,"Programs","ValsaNo05Test");
   regName="ValsaNo05Test";shortcutName="syvezo 测试";
   if(Directory.Exists(target))Uninstall();
   Install();
   using(Process proc=Process.Start(new ProcessStartInfo(Path.Combine(target,"ValsaNo05.exe"),"--self-test"){UseShellExecute=false,CreateNoWindow=true})){if(!proc.WaitForExit(45000)||proc.ExitCode!=0)throw new Exception("打包运行时检查未通过");}
   string formerShortcut=FormerShortcutPath(false);Shortcut(formerShortcut);Install();
   if(File.Exists(formerShortcut))throw new IOException("升级未清除旧名称的开始菜单快捷方式");
   string exe=Path.Combine(target,"ValsaNo05.exe");string exeHash=FileDigest(exe);
   string desktopShortcut=ShortcutPath(true);string desktopHash=FileDigest(desktopShortcut);
   string menuShortcut=ShortcutPath(false);string menuHash=FileDigest(menuShortcut);
   // A file written only into the current install must survive the failed install, which proves
   // the directory was restored.
   string marker=Path.Combine(target,"rollback-test-marker.txt");
   File.WriteAllText(marker,"original sandbox app directory");
   Shortcut(formerShortcut);string formerHash=FileDigest(formerShortcut);
   try{
    // The injected failure fires after the files, registry and shortcuts have changed. Reaching
    // the next throw means the hook never ran.
    try{Install(delegate(){throw new RollbackTestFailure();});throw new IOException("安装回滚验证未触发预期失败");}
    catch(RollbackTestFailure){}
    using(RegistryKey registration=Registry.CurrentUser.OpenSubKey(RegistrationPath))
     if(registration==null||(string)registration.GetValue("InstallLocation")!=target||!File.Exists(marker)||exeHash!=FileDigest(exe)||desktopHash!=FileDigest(desktopShortcut)||menuHash!=FileDigest(menuShortcut)||formerHash!=FileDigest(formerShortcut))throw new IOException("安装失败后的程序、注册项或快捷方式未恢复");
   }
   finally{if(File.Exists(marker))DeleteFile(marker);}
   Uninstall();
   using(RegistryKey registration=Registry.CurrentUser.OpenSubKey(RegistrationPath))
    if(registration!=null||Directory.Exists(target)||File.Exists(ShortcutPath(true))||File.Exists(ShortcutPath(false))||File.Exists(formerShortcut))throw new Exception("卸载检查未通过");
   // The reinstall must reproduce the same exe hash.
   Install();
   if(!File.Exists(exe)||FileDigest(exe)!=exeHash)throw new IOException("重装检查未通过");
   Uninstall();
   if(proxyBefore!=ProxySnapshot())throw new Exception("安装验收改变了系统代理");
   // Written only when every step above has passed; the values are fixed flags.
   var log=new Dictionary<string,object>{{"installer_sha256",FileDigest(Exe)},{"install",true},{"upgrade",true},{"uninstall",true},{"reinstall",true},{"app_rollback",true},{"packaged_runtime",true},{"user_proxy_unchanged",true},{"existing_vpn_stopped",false},{"service_rollback",true}};
   File.WriteAllText(Path.Combine(Local,Product,"network-service-lifecycle.json"),new JavaScriptSerializer().Serialize(log),new UTF8Encoding(false));
   return 0;
  }catch(Exception ex){ReportError(ex);Directory.CreateDirectory(Path.Combine(Local,Product));File.WriteAllText(Path.Combine(Local,Product,"lifecycle-error.log"),ex.ToString());return 1;}
 }
 /// <summary>
 /// STA is required by WinForms and by the WScript.Shell COM object. Anything Run throws ends in
 /// exit code 1.
 /// </summary>
 [STAThread]
 static int Main(string[] args)
 {
  try
  {
   return Run(args);
  }
  catch (Exception ex)
  {
   ReportError(ex);
   return 1;
  }
 }
 static void ReportError(Exception error)
 {
  Console.Error.WriteLine(error.GetType().FullName + " (" + error.HResult + ")");
  // Writing the message is guarded so that reporting an error cannot throw.
  try{Console.Error.WriteLine(error.Message);}catch{}
 }
 static int Run(string[] args)
 {
  // --verify-release bypasses all other argument handling.
  if(Array.IndexOf(args,"--verify-release")>=0)return VerifyRelease();
  serviceOnly=Array.IndexOf(args,"--network-service-only")>=0;
  serviceRemove=Array.IndexOf(args,"--network-service-remove")>=0;
  int ownerIndex=Array.IndexOf(args,"--owner-sid");
  // --owner-sid is accepted only with a service flag, a following value and admin rights, which is
  // how ServiceTask's elevated relaunch passes it.
  if(ownerIndex>=0){if(!(serviceOnly||serviceRemove)||ownerIndex+1>=args.Length||!IsAdministrator())throw new UnauthorizedAccessException("仅授权的网络服务安装程序可指定账户。");NetworkServiceSetup.SetOwner(args[ownerIndex+1]);}
  test=Array.IndexOf(args,"--test")>=0;
  silent=Array.IndexOf(args,"--silent")>=0;
  uninstall=Array.IndexOf(args,"--uninstall")>=0;
  Console.WriteLine("started; test=" + test + "; silent=" + silent + "; uninstall=" + uninstall);
  target=Path.Combine(Local,"Programs",test?"ValsaNo05Test":Product);
  regName=test?"ValsaNo05Test":Product;
  shortcutName=DisplayName+(test?TestSuffix:"");
  // When run from inside target, the exe copies itself to a uniquely named temp file and runs that
  // copy with the same flags, then returns 0. The copy lies outside target, so it does not branch
  // here again.
  if(uninstall && Exe.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){
   string helper=Path.Combine(Path.GetTempPath(),"dorlarex-uninstall-"+Guid.NewGuid().ToString("N")+".exe");
   File.Copy(Exe,helper);Process.Start(new ProcessStartInfo(helper,"--uninstall"+(test?" --test":"")+(silent?" --silent":"")){UseShellExecute=false});return 0;
  }
  // Silent mode shows no window; --restart starts the installed app after a successful install.
  if(silent){int code=Execute();if(code==0 && !uninstall && Array.IndexOf(args,"--restart")>=0)Process.Start(new ProcessStartInfo(Path.Combine(target,"ValsaNo05.exe")){UseShellExecute=false});return code;}
  Application.EnableVisualStyles();
  var form=new Form{Text=(uninstall?"卸载":"安装")+DisplayName,ClientSize=new Size(440,240),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,Font=new Font("Microsoft YaHei UI",10),BackColor=Color.FromArgb(248,250,255)};
  var title=new Label{Text=uninstall?"卸载快连连":DisplayName,Font=new Font("Microsoft YaHei UI",22,FontStyle.Bold),Location=new Point(30,28),Size=new Size(370,50),ForeColor=Color.FromArgb(32,50,77)};
  var detail=new Label{Text=uninstall?"退出客户端并移除程序。会员账号和套餐保留。":"安装后可使用原会员账号登录。",Location=new Point(32,92),Size=new Size(370,45),ForeColor=Color.FromArgb(91,109,134)};
  var button=new Button{Text=uninstall?"卸载":"安装",Location=new Point(292,170),Size=new Size(116,40),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(40,98,221),ForeColor=Color.White};var cancel=new Button{Text="取消",Location=new Point(192,170),Size=new Size(86,40),FlatStyle=FlatStyle.Flat};
  cancel.Click+=delegate{form.Close();};
  // Starts as 1, so closing the form before any run reports failure.
  int result=1;
  bool completed=false;
  // Before completion, the handler runs Execute on the UI thread; Refresh paints the progress text
  // first because the message loop is blocked. After success, the click opens the app (install
  // only) and closes the form.
  button.Click+=delegate{
   if(completed){if(!uninstall)Process.Start(Path.Combine(target,"ValsaNo05.exe"));form.Close();return;}
   button.Enabled=false;
   cancel.Enabled=false;
   detail.Text=uninstall?"正在卸载…":"正在安装…";
   form.Refresh();
   result=Execute();
   if(result==0)
   {
    completed=true;
    detail.Text=uninstall?"已卸载":"安装完成";
    button.Text=uninstall?"关闭":"打开快连连";
    button.Enabled=true;
    return;
   }
   // A failed run re-enables both buttons so the user can retry.
   button.Enabled=true;
   cancel.Enabled=true;
   detail.Text="操作未完成，请重试。";
  };
  form.Controls.AddRange(new Control[]{title,detail,button,cancel});
  Application.Run(form);
  return result;
 }
}
