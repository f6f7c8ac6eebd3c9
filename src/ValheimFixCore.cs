/*
 * Declares shared enumerations for the launcher core and two interfaces that put process listing
 * and remote file operations behind replaceable implementations; none of these types carries logic
 * itself.
 */
using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Collections; namespace MidgardPlusLauncher.Core;
public enum VanillaRoute{Doorstop,RenamedLoader,AlreadyOff,Manager,NoMods}
/// <summary>
/// Members take values in declaration order, so All is zero in both filter enums and is what an
/// unset field of those types holds.
/// </summary>
public enum Staleness{Current,BeforeValheim10,Abandoned}public enum ScopeFilter{All,Server,Yours,FollowsServer,Keys}public enum FeatureFilter{All,On,Off,New,Server,Yours,AtGameValue,Adjusted}public enum FeatureScope{Server,Yours,FollowsServer}public enum SettingKind{Toggle,Number,Choice,Text}
public enum RadialSlotKind{Back,BuiltIn,Extra,Keys}
public enum SettingScope{Server,Yours,FollowsServer,Key}
public enum LauncherSide{Player,Server}
public enum CopyPlan{RunningInstalled,NotInstalled,InstalledIsOlder,InstalledIsSame,InstalledIsNewer}
public enum DependencyState{Installed,WillInstall,ProvidedByLauncher,Missing}
public enum LockOutcome{NoFile,Unreadable,NothingToDo,Updated,CouldNotWrite}
public enum CheckFix{None,Set,Add,Remove,KeepLast}
public enum CheckGroup{Invalid,Missing,Unknown,Duplicate,Suspicious,Changed,FollowsServer}
public enum CheckRule{None,AreaSize,ExtremeMultiplier,FreeBuilding,StructuralStability,ServerControlsOff,WebhookLooksWrong}
public enum OverlapCertainty{Known,Keyword}
public enum ShortcutPlace{StartMenu,Desktop,Taskbar,StartPins}
public enum ShortcutState{Missing,UpToDate,OtherCopy,OldCopy,TargetGone}
public enum StartDecision{Open,WaitThenOpen,HandOver}
public enum StopOutcome{Gone,ClosedNicely,Forced,NoSafeWay,StillRunning,Denied}
public enum TourKind{None,Full,WhatsNew,Page}
public enum ValheimProcessKind{Game,Server,CrashHandler,ServerScript}
/// <summary>
/// Consumers can be given any source that returns a read-only list of ProcessSnapshot values.
/// </summary>
public interface IProcessSource{IReadOnlyList<ProcessSnapshot> Snapshot();}
/// <summary>
/// Being IDisposable, an instance should be disposed by its owner after use; paths are plain
/// strings whose format is left to the implementation.
/// </summary>
public interface IRemoteFiles:IDisposable{bool FileExists(string path);bool DirectoryExists(string path);void CreateDirectory(string path);void Upload(Stream content,string path);IReadOnlyList<string> List(string path);void MakeExecutable(string path);string ReadText(string path);void DeleteFile(string path);}
