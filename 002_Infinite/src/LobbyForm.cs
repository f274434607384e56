/*
 * Lobby window that keeps the state for chat, rosters, rooms, replays, crew sessions, ranked play
 * and updates. The constructor turns the payload path into the package folder, or runs in demo
 * mode when no payload is given. It then sizes the window, loads the icon, builds the UI and
 * starts the clocks, and sets a one-second timer that polls the lobby. Shared helpers build
 * controls and dictionaries, quote command-line paths, append to a rotating log, report failures,
 * save settings to the profile, and run package setup either through a script or natively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using InfiniteNet;

namespace Infinite
{
 public sealed partial class LobbyForm : ChromeForm
 {
  const int SavageStrikeMode=3;
  const int SavageStrikeBaseMode=1;
  /// <summary>
  /// 33554432 bytes is 32 MiB (32 × 1024 × 1024).
  /// </summary>
  const long MaxLocalJson=33554432;
  string folder;
  string smoke;
  string profileDirectory;
  /// <summary>
  /// Set when no payload folder is given; Log and Save then do nothing.
  /// </summary>
  bool demo;
  ProfileStore profile;
  string localVariantID="",identityScope="";
  public string Scenario="Lobby";
  Action<string> launchOverride;
  Action<ProcessStartInfo> nativeLaunchProbe;
  Color bg=Theme.Main,panel=Theme.Panel,ink=Theme.Ink,accent=Theme.Accent,muted=Theme.Muted;
  Label status;
  PlayerList roster;
  string variantID="3v3";
  Button accept,leave,reconnect,localPlay,settings;
  System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
  Dictionary<string,object> config=new Dictionary<string,object>();
  Dictionary<string,object> manifest,state,room;
  Api api;
  Transport transport;
  Mapping mapping;
  /// <summary>
  /// One slot, so at most one caller holds the gate at a time.
  /// </summary>
  SemaphoreSlim netGate=new SemaphoreSlim(1,1);
  Process game;
  string startedRoom="",readyRoom="",pendingFinish="";
  string username="",region="Unspecified",url="https://lobby.matchhost.example/";
  int delay=1,generation;
  bool autoDelay=true,refreshAfterGame;
  string clientKey="",lastLobbyError="";
  bool polling,preparing,prepared,connecting,closing,closeComplete;
  bool localHTTP,offlineGame,testMode,hostMode;
  string lastFailure="";
  /// <summary>
  /// Failure sets this to ten seconds after the error.
  /// </summary>
  DateTime failureUntil=DateTime.MinValue;
  HashSet<string> optionalGames=new HashSet<string>();
  HashSet<string> wantedGames=new HashSet<string>();
  HashSet<string> matchPreferences=new HashSet<string>();
  string availability="Available",rosterFilter="all",lastAlertRoom="",selectedTab="chat",identityText="";
  bool challengeSound=true;
  bool chatSending;
  bool compatibleOnly=true;
  int soundVolume=45;
  long chatCursor,chatRevision=-1,rosterCursor;
  DateTime nextProbe=DateTime.MinValue;
  LobbyProbeSchedule probeSchedule=new LobbyProbeSchedule();
  TextBox chatInput;
  ChatFeed chatText;
  TextField search,composer;
  FlatButton sendChat,trialsButton;IconButton settingsButton,searchButton,filterButton;AvatarButton avatarButton;
  FlatButton trainingButton,stopWatching;
  InfoBar roomBar,watchBar,launchBar,errorBar,updateBar;TabStrip tabs;
  Panel chatPage,livePage,replaysPage;Panel pages;LiveList liveList;
  Popup openPopup;ModalLayer openModal;
  string incomingShown="";
  /// <summary>
  /// The arrays start empty, not null.
  /// </summary>
  Dictionary<string,object>[] players=new Dictionary<string,object>[0];
  Dictionary<string,object>[] recent=new Dictionary<string,object>[0];
  Dictionary<string,object>[] live=new Dictionary<string,object>[0];
  SortedDictionary<long,string> chatLines=new SortedDictionary<long,string>();
  Dictionary<long,DateTime> chatExpiry=new Dictionary<long,DateTime>();
  Dictionary<long,FeedItem> chatItems=new Dictionary<long,FeedItem>();
  List<FeedItem> systemLines=new List<FeedItem>();
  HashSet<string> knownLive;
  ToolTip tips=new ToolTip();
  SoundPlayer notification;
  MemoryStream soundStream;
  bool hardwareExporting;
  /// <summary>
  /// Win32 call that flashes the window caption; invert toggles the flash state.
  /// </summary>
  [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr window,bool invert);
  System.Windows.Forms.Timer localClock=new System.Windows.Forms.Timer();
  Panel noticeStrip;
  Rectangle noticePrevious,noticeNext;
  string noticeLine="";
  bool noticeMultiple;
  Dictionary<string,object>[] notices=new Dictionary<string,object>[0];
  string selectedNotice="";
  DateTime nextNotice=DateTime.MinValue;
  bool pauseNotices;
  /// <summary>
  /// Starts when the form is constructed, so it measures time since then.
  /// </summary>
  Stopwatch lobbyClock=Stopwatch.StartNew();
  DateTime serverAnchor=DateTime.UtcNow;
  ReplayCapture recording;
  bool saveReplays=true;
  string replayNotice="";
  bool desyncNoted;
  string desyncLog="";
  ListView replaysList;Label replaysInfo;FlatButton replayPlay;
  int replayRefreshGeneration;
  NativeCrewRuntime nativeCrew;CrewEpochReplay crewFeed;int crewGeneration,crewBase;
  CrewReplayBoundary crewProposal;int[] crewNativeBoundary;
  string crewSubmitted="",crewAgreement="",crewPrefix="",crewConnection="",crewCommitted="",
   crewOffer="",crewRecoveryStarted="",crewRecoveryNative="",crewRecoverySubmitted="",
   crewRecoveryVerified="";
  byte[] crewCheckpoint;
  bool crewReadyRequested,crewPrepared,crewLoaded;
  RoomHudWriter roomHudWriter;
  DateTime roomHudNext,roomHudEventUntil;
  string roomHudID="",roomHudEvent="",roomHudNotice="";
  Dictionary<string,string> roomHudNames=new Dictionary<string,string>();
  SpectatorTransfer publishing,viewing;
  bool watchStarting,watchCancelled;
  string watchingRoom="",spectatorCache="";
  bool temporaryCapture;
  Dictionary<string,object> sublobby;
  Dictionary<string,object>[] publicRooms=new Dictionary<string,object>[0];
  Control lobbyCentre;
  Panel roomsPage;
  FlowLayoutPanel roomsDetails;
  ListView roomsList;
  Label roomsSummary,roomTitle,roomDescription,roomAssignments,roomCountdown;
  Button createRoomButton,joinRoomButton,spectateRoomButton,reserveRoomButton,leaveSublobbyButton,
   setupRoomButton,startRoomButton,roomReadyButton,copyRoomCodeButton;
  string shownRoomPrompt="",submittedRoomResult="",pendingRoomReady="";
  int closingRoomGame;
  bool roomWindowWaiting;
  Task roomWatchTask;
  Button shuffleTeamsButton,shuffleOrderButton,shuffleChallengersButton,chooseTeamButton;
  bool selectingTab;
  Dictionary<string,double> demoPings=new Dictionary<string,double>();
  bool demoWatching;
  System.Windows.Forms.Timer updateTimer=new System.Windows.Forms.Timer();
  bool updateChecking,updatePrompted;
  string updateVersion="";
  DateTime updateRestartAt=DateTime.MaxValue;
  FlatButton updateNow;
  InfoBar rankedBar;
  Button rankedQueueButton,rankedFormatButton;
  bool rankQueued,rankClosing;
  /// <summary>
  /// Ranked formats enabled by default; Save writes them in sorted order.
  /// </summary>
  HashSet<int> rankedFormats=new HashSet<int>(new[]{2,3,5});
  Dictionary<string,DateTime> rankPingSent=new Dictionary<string,DateTime>();
  string lastRankWarning="";
  Dictionary<string,object> rankedSet;
  string avatarID="";
  AvatarClient avatarClient;
  bool recordingTrialLaunch,trialUploading;
  public LobbyForm(string payload,string screenshot,Action<string> testLaunch=null,string profilePath=null,
   Action<ProcessStartInfo> probeLaunch=null)
  {
   // A null payload gives an empty folder and turns on demo mode; any other payload is made an
   // absolute path.
   nativeLaunchProbe=probeLaunch;folder=payload==null?"":Path.GetFullPath(payload);
   smoke=screenshot;demo=payload==null;launchOverride=testLaunch;
   // With no profile path, settings go under the user's local application data in an "Infinite"
   // folder.
   profileDirectory=profilePath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Infinite");
   Text="Infinite Client";var work=Screen.PrimaryScreen.WorkingArea;
   // A screenshot run uses a fixed 1292×812 size. Otherwise each side is the working area minus
   // 40, clamped to 980–1292 wide and 700–812 high. For example, a 1100-pixel-wide screen gives
   // 1060, a 900-pixel one gives 980 and a 1600-pixel one gives 1292.
   ClientSize=screenshot!=null?new Size(1292,812):new Size(Math.Min(1292,Math.Max(980,work.Width-40)),Math.Min(812,Math.Max(700,work.Height-40)));
   MinimumSize=new Size(980,700);StartPosition=FormStartPosition.CenterScreen;BackColor=Theme.Chrome;ForeColor=ink;Font=Theme.UI(14,FontStyle.Regular);
   AutoScaleMode=AutoScaleMode.Dpi;
   DoubleBuffered=true;
   // Prefer the embedded icon resource; otherwise take the executable's icon, and ignore any error
   // from that.
   using(var resource=typeof(LobbyForm).Assembly.GetManifestResourceStream("Infinite.BrandIcon"))
    if(resource!=null)
    {
     // The icon is cloned because the using block disposes the one read from the stream.
     using(var icon=new Icon(resource))
      Icon=(Icon)icon.Clone();
    }
    else
     try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
   // The UI is built before the local clock and update watch start.
   BuildUI();StartLocalClock();StartUpdateWatch();
   timer.Interval=1000;
   // Each tick records capture data only while a game process is set, then awaits a lobby poll.
   timer.Tick+=async delegate {if(game!=null)CaptureTick();await Poll();};
   Shown+=Launch;
   FormClosing+=OnClosing;
  }
  /// <summary>
  /// Creates a label in Segoe UI with the theme colours and adds it to the form's controls.
  /// </summary>
  Label Label(string text,int x,int y,int w,int h,int size){var l=new Label(){Text=text,Location=new Point(x,y),
   Size=new Size(w,h),Font=new Font("Segoe UI",size),ForeColor=ink,BackColor=bg};Controls.Add(l);return l;}
  Button Button(string text,int x,int y,int w,Func<Task> action)
  {
   var b=new Button(){Text=text,Location=new Point(x,y),Size=new Size(w,35),FlatStyle=FlatStyle.Flat,
    BackColor=panel,ForeColor=ink};
   b.FlatAppearance.BorderColor=Color.FromArgb(64,80,101);
   // Exceptions from the action go to Failure instead of escaping the async click handler.
   b.Click+=async delegate{try{await action();}catch(Exception e){Failure(e.Message);}};
   Controls.Add(b);return b;
  }
  static Dictionary<string,object> D(params object[] pairs)
  {
   var result=new Dictionary<string,object>();
   // Arguments alternate key and value, so D("a",1,"b",2) gives {a:1, b:2}. A repeated key keeps
   // its last value, and an odd count throws when reading pairs[i+1].
   for(int i=0;i<pairs.Length;i+=2)result[(string)pairs[i]]=pairs[i+1];
   return result;
  }
  /// <summary>
  /// Strips every double quote and trailing backslashes before wrapping the text in quotes. A final
  /// backslash would otherwise escape the closing quote, so C:\dir\ becomes "C:\dir".
  /// </summary>
  static string Quote(string x){return "\""+x.Replace("\"","").TrimEnd('\\')+"\"";}
  void Log(string kind,object data)
  {
   if(demo)return;
   try{
    // Logs live in a "logs" folder inside the profile directory, which is created if missing.
    string directory=Path.Combine(profileDirectory,"logs");Directory.CreateDirectory(directory);
    string path=Path.Combine(directory,"lobby.jsonl");
    // Once the log passes 1,000,000 bytes it is moved to ".previous", replacing the older copy. At
    // most two log files therefore remain.
    if(File.Exists(path)&&new FileInfo(path).Length>1000000)
    {
     string previous=path+".previous";
     if(File.Exists(previous))File.Delete(previous);
     File.Move(path,previous);
    }
    // Each entry is one JSON line with a UTC round-trip timestamp, a kind and its data.
    File.AppendAllText(path,Wire.Json(new
     {at=DateTime.UtcNow.ToString("o"),kind,data})+Environment.NewLine);
   }catch{}
  }
  void Failure(string message)
  {
   // Errors raised while the form is closing are not shown.
   if(closing)return;
   // The message is kept as the latest failure for ten seconds.
   lastFailure=message;failureUntil=DateTime.UtcNow.AddSeconds(10);
   status.Text=message;status.ForeColor=Theme.Error;
   Log("error",new{message});
   if(errorBar!=null)
   {
    // Reconnect appears only when there is no API connection outside demo mode. The offline note
    // also needs setup to have been prepared.
    reconnect.Visible=api==null&&!demo;
    errorBar.Show(message,api==null&&!demo&&prepared?"you are offline":"");
   }
  }
  void Save()
  {
   // Nothing is written in demo mode or before a profile is loaded.
   if(demo||profile==null)return;
   config["name"]=username;config["region"]=region;
   config["delay"]=delay;config["delay_auto"]=autoDelay;config["local_variant"]=localVariantID;
   config["wants"]=wantedGames.ToArray();
   config["preferences"]=matchPreferences.ToArray();
   config["availability"]=availability;
   config["challenge_sound"]=challengeSound;config["volume"]=soundVolume;
   config["save_replays"]=saveReplays;
   // Sorting keeps the stored order the same whatever the set's order.
   config["ranked_formats"]=rankedFormats.OrderBy(x=>x).ToArray();
   profile.Save();
  }
  Dictionary<string,object> Setup(string mode,string source,bool refresh)
  {
   // An empty script path means setup runs natively in this process.
   var script=UpdateFlow.PortableSetup(folder);
   if(script=="")return SetupNative.Run(folder,mode,source,refresh);
   // PowerShell-style arguments: the network Setup.ps1 file, package root and mode, plus a source
   // path and a refresh switch only when given. The mode is not quoted.
   var startInfo=new ProcessStartInfo(script,"-File "+Quote(Path.Combine(folder,"network","Setup.ps1"))+
    " -PackageRoot "+Quote(folder)+" -Mode "+mode+(source!=""?" -SourcePath "+Quote(source):"")+
    (refresh?" -Refresh":""));
   startInfo.UseShellExecute=false;startInfo.CreateNoWindow=true;startInfo.WorkingDirectory=folder;
   startInfo.RedirectStandardOutput=true;startInfo.RedirectStandardError=true;
   startInfo.StandardOutputEncoding=Encoding.UTF8;
   var process=Process.Start(startInfo);
   try{
   // Both streams are read asynchronously before waiting, so a full pipe cannot block the child
   // process.
   var output=process.StandardOutput.ReadToEndAsync();
   var error=process.StandardError.ReadToEndAsync();
   // 420000 ms is seven minutes; on timeout the process is killed and waited on, then an error is
   // thrown.
   if(!process.WaitForExit(420000)){process.Kill();process.WaitForExit();throw new Exception("Setup timed out. Retry from the app.");}
   // Setup must print JSON on standard output. Empty output becomes an error carrying the
   // standard-error text.
   string value=output.Result.Trim();if(value=="")throw new Exception("Setup could not run: "+error.Result.Trim());return Wire.Parse(value);
   }finally{if(process!=null)process.Dispose();}
  }
 }
}
