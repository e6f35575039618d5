/*
 * Gates current-user registry values by hive, view and exact key shape, and reads their UTF-16
 * data into a program or file path. Decode is the strict string reader that TryTarget and Target
 * share before RegistryRules.LocalPath checks the path. Plan keeps the selected, eligible scan
 * items that pass these gates and freezes them, once RequireFresh has limited the scan's age.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
namespace SystemDoctor.Core.RegistryMaintenance
{
 public static class RegistryPolicy
 {
  public const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
  public const string AppPathsKey=@"Software\Microsoft\Windows\CurrentVersion\App Paths";
  const string AppPathSuffix=".exe";
  public const string CategorySharedDll="machine-shared-dlls",CategoryUninstall="machine-uninstall",CategoryIfeo="machine-ifeo";
  public const string MachineSharedDllCategory="(machine shared DLL count)",MachineUninstallCategory="(machine uninstall entry)",MachineIfeoCategory="(machine image execution option)";
  /// <summary>
  /// Matched against the target's file name only, case-insensitively, so both the bare name and its
  /// .exe form are listed.
  /// </summary>
  static readonly HashSet<string> Launchers=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"cmd","cmd.exe","command","powershell","powershell.exe","pwsh","pwsh.exe","rundll32","rundll32.exe","wscript","wscript.exe","cscript","cscript.exe","mshta","mshta.exe","regsvr32","regsvr32.exe"};
  /// <summary>
  /// Run values need a non-empty name; App Paths entries are accepted only as the default value of
  /// their subkey.
  /// </summary>
  public static bool IsSupported(RegistryAddress address){ if(address.Hive!=RegistryHiveScope.CurrentUser) return false; if(!Enum.IsDefined(typeof(RegistryBitness),address.View)||address.KeyPath==null||address.ValueName==null)return false;
   if(address.ValueName.Length>16383||address.ValueName.Contains('\0'))return false;
   if(address.KeyPath.Equals(RunKey,StringComparison.OrdinalIgnoreCase)) return address.ValueName.Length>0;
   if(!address.KeyPath.StartsWith(AppPathsKey+"\\",StringComparison.OrdinalIgnoreCase))return false;
   // s is the subkey name after App Paths\; foo.exe (n 7) passes, while a bare .exe (n 4) or a
   // nested path fails.
   if(address.ValueName.Length==0){string s=address.KeyPath.Substring(AppPathsKey.Length+1); int n=s.Length;if(n<=4||n>255)return false; return s.EndsWith(AppPathSuffix,StringComparison.OrdinalIgnoreCase)&&s.IndexOfAny(new[]{'\0','\\','/'})<0;}
   return false; }
  public static string Decode(RegistryValueSnapshot value){
   // An even byte count from 2 to 65536 means at least the UTF-16 terminating NUL is present.
   if(!(value.Kind==RegistryValueKind.String||value.Kind==RegistryValueKind.ExpandString)||value.Data.Length<2||value.Data.Length>65536||value.Data.Length%2!=0)throw new IOException("Expected bounded UTF-16 registry string");
   // Little-endian, no BOM, throwing on invalid surrogates, so malformed data surfaces as
   // IOException.
   string text;try{text=new UnicodeEncoding(false,false,true).GetString(value.Data);}catch(DecoderFallbackException e){throw new IOException("Malformed UTF-16 registry string",e);}
   // Exactly one trailing NUL is required, and it is stripped from the result.
   if(!text.EndsWith('\0')||text.Substring(0,text.Length-1).Contains('\0'))throw new IOException("Malformed NUL-terminated registry string"); return text.Substring(0,text.Length-1);
  }
  public static bool TryTarget(RegistryValueSnapshot value,out string target,out string reason){ target="";reason=""; string text;try{text=Decode(value).Trim();}catch(IOException e){reason=e.Message;return false;}
   // end<2 covers both a missing closing quote (-1) and empty quotes; unquoted text is cut after
   // the first .exe, so C:\Program Files\App\app.exe /min keeps its space, otherwise the first
   // space-separated token is used.
   if(text.StartsWith('"')){int end=text.IndexOf('"',1);if(end<2){reason="Unterminated quoted command";return false;}target=text.Substring(1,end-1);}else{int exe=text.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);target=exe<0?text.Split(' ')[0]:text.Substring(0,exe+4);}
   // Backslashes become slashes so GetFileName finds the last segment on any platform.
   if(Launchers.Contains(Path.GetFileName(target.Replace('\\','/')))){reason="The command runs through a shell launcher";return false;}
   if(!RegistryRules.LocalPath(target,true)){reason="The command target is not a local program path";return false;} return true; }
  /// <summary>
  /// Selection ignores case, a repeated UnitId keeps its first item, and each plan gets a new id.
  /// </summary>
  public static RegistryRemovalPlan Plan(RegistryScan scan,IEnumerable<string> selectedIds,DateTime nowUtc){ RequireFresh(scan.FinishedUtc,nowUtc); var selected=selectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase); return new RegistryRemovalPlan(Guid.NewGuid(),scan.FinishedUtc,Array.AsReadOnly(scan.Items.Where(item => selected.Contains(item.UnitId)&&RegistryRules.Eligible(item)&&(IsSupported(item.Original.Address)||RegistryRules.IsExpanded(item))).DistinctBy(item=>item.UnitId,StringComparer.OrdinalIgnoreCase).Select(item=>item.Freeze()).ToArray()));}
  /// <summary>
  /// Allows one minute of future skew; a scan finished at 10:00 fails at 10:21.
  /// </summary>
  public static void RequireFresh(DateTime createdUtc,DateTime nowUtc){ if(createdUtc>nowUtc.AddMinutes(1)||nowUtc-createdUtc>TimeSpan.FromMinutes(20))throw new InvalidOperationException("Registry removal plan is expired or has an invalid timestamp");}
 }
 public static class RegistryResourcePolicy
 {
  public const string FontsKey=@"Software\Microsoft\Windows NT\CurrentVersion\Fonts",SoundRoot=@"AppEvents\Schemes\Apps";
  public const string FontsRule="user-font-resource.v1",SoundRule="user-sound-resource.v1";
  public static string Target(RegistryValueSnapshot value,string rule){ if(Rule(value.Address)!=rule) throw new IOException("Resource value is outside its rule");
   string text=RegistryPolicy.Decode(value).Trim('"'); if(!RegistryRules.LocalPath(text,false)) throw new IOException("Resource value is not a local file path"); return text; }
  /// <summary>
  /// Returns a rule id or null; a font entry must be a named value of 1 to 512 characters with no
  /// control characters.
  /// </summary>
  public static string Rule(RegistryAddress a){if(a==null||a.Hive!=RegistryHiveScope.CurrentUser||!Enum.IsDefined(typeof(RegistryBitness),a.View)||a.KeyPath==null||a.ValueName==null)return null;
   if(a.KeyPath.Equals(FontsKey,StringComparison.OrdinalIgnoreCase)&&a.ValueName.Length>0&&a.ValueName.Length<=512&&!a.ValueName.Any(char.IsControl))return FontsRule;
   if(a.ValueName!=""||!a.KeyPath.StartsWith(SoundRoot+"\\",StringComparison.OrdinalIgnoreCase))return null;
   // A sound entry needs exactly three segments under Apps, such as app\event\.current, each 1 to
   // 128 characters and not . or .., with .current last.
   string[] parts=a.KeyPath.Substring(SoundRoot.Length+1).Split('\\'); return parts.Length==3&&parts.All(p=>p.Length>0&&p.Length<=128&&p!="."&&p!=".."&&!p.Any(char.IsControl))&&parts[2].Equals(".current",StringComparison.OrdinalIgnoreCase)?SoundRule:null;}
 }
}
