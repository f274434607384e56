/*
 * Drives an external native emulator through files in one control directory. Commands are whole
 * files of 32-bit integers that are swapped in from a temp file, and the emulator's answers are
 * fixed-size files that are read back and checked field by field before use. NativeCrewRuntime
 * holds the request side, including a Ready offer tracked across repeated polling calls.
 * CrewEpochReplay runs a background task that copies a growing whole-match replay into a per-epoch
 * replay, starting from a given frame and checkpoint. RoomHudWriter publishes short status text as
 * fixed 612-byte records.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
namespace Infinite {
public sealed class NativeCrewRuntime {
    public readonly string DirectoryPath;
    /// <summary>
    /// readyArmed means a ready.bin with a nonzero timeout was written and not yet withdrawn. The
    /// -1 defaults match no valid offer, so the first Ready call always writes one.
    /// </summary>
    bool readyArmed, readyReceived; int readyEpoch = -1, readyGeneration = -1;
    public NativeCrewRuntime(string directory) { DirectoryPath = Path.GetFullPath(directory); Directory.CreateDirectory(DirectoryPath); }
    /// <summary>
    /// Only the listed suffixes and epochs 0 through 10000000 are accepted. For example,
    /// EpochPath(4,"state") gives epoch4.state inside the directory.
    /// </summary>
    public string EpochPath(int epoch, string suffix) {
        if (epoch < 0 || epoch > 10000000 || !new[]{"journal","checkpoint","paused","boundary","state","replay","started"}.Contains(suffix))
            throw new ArgumentException("Invalid native epoch path.");
        return Path.Combine(DirectoryPath, "epoch" + epoch + "." + suffix);
    }
    /// <summary>
    /// Takes effect only if called before the process starts. The recording always goes to the
    /// epoch 0 journal.
    /// </summary>
    public void Configure(ProcessStartInfo start, bool boundaries=true) {
        start.EnvironmentVariables["INFINITE_CREW_CONTROL_DIR"] = DirectoryPath;
        if (boundaries) start.EnvironmentVariables["INFINITE_AUTO_BOUNDARIES"] = "1";
        start.EnvironmentVariables["INFINITE_CREW_REDRAW"] = "1"; start.EnvironmentVariables["INFINITE_MATCH_SIGNALS"] = "1";
        start.EnvironmentVariables["INFINITE_CONSUME_INITIAL_INPUT"] = "1";
        start.EnvironmentVariables["INFINITE_RECORD_PATH"] = EpochPath(0,"journal");
    }
    /// <summary>
    /// The data goes to path.tmp and is flushed to disk before it is moved or replaced onto path,
    /// so the final name only ever receives a completed file. FileMode.Create overwrites any
    /// leftover temp file.
    /// </summary>
    public static void Atomic(string path, byte[] data){
        string temp = path + ".tmp";
        using (var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){ output.Write(data,0,data.Length); output.Flush(true); }
        if (File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
    }
    /// <summary>
    /// Each value becomes 4 bytes in order, so a command with a marker and an epoch is an 8-byte
    /// file.
    /// </summary>
    void Command(string name, params int[] values){ Atomic(Path.Combine(DirectoryPath,name), values.SelectMany(BitConverter.GetBytes).ToArray()); }
    /// <summary>
    /// Returns null unless the file exists, is exactly length bytes long and reads in full. The
    /// sharing flags let the emulator replace the file while it is open.
    /// </summary>
    static byte[] Read(string path, int length){
        try {
            using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
                if (input.Length!=length) return null; var result=new byte[length]; int at=0;
                while(at<length){ int count=input.Read(result,at,length-at); if(count==0)return null; at+=count; } return result;
            }
        } catch (IOException){ return null; }
    }
    /// <summary>
    /// The first two ints of the paused marker must name this epoch and frame; the third is not
    /// checked. Only then is the checkpoint loaded, so a pause at another frame yields null.
    /// </summary>
    public byte[] PausedCheckpoint(int epoch, int frame){
        var data=Read(EpochPath(epoch,"paused"),12); if(data==null||BitConverter.ToInt32(data,0)!=epoch||BitConverter.ToInt32(data,4)!=frame)return null;
        return ReadState(EpochPath(epoch,"checkpoint"));
    }
    /// <summary>
    /// Sizes below 24 bytes or above 16 MiB are rejected before reading, and the content must pass
    /// NativeState.Valid.
    /// </summary>
    static byte[] ReadState(string path){
        try { var length=new FileInfo(path).Length; if(length<24||length>16777216)return null; var data=Read(path,(int)length); return NativeState.Valid(data)?data:null; }
        catch(IOException){ return null; }
    }
    /// <summary>
    /// The record is ten ints. Index 0 must equal the epoch, index 1 is a frame in 1..10000000, and
    /// indices 2 and 4 through 9 must fall in small fixed ranges. It counts only once a paused
    /// checkpoint exists at that same frame.
    /// </summary>
    public int[] Boundary(int epoch){
        var data=Read(EpochPath(epoch,"boundary"),40); if(data==null)return null;
        var values=Enumerable.Range(0,10).Select(i=>BitConverter.ToInt32(data,4*i)).ToArray();
        if(values[0]!=epoch||values[1]<1||values[1]>10000000||values[2]<1||values[2]>3||values[4]<0||values[4]>2||values[5]<0||values[5]>2||values[6]<0||values[6]>2||values[7]<0||values[7]>2||values[8]<0||values[8]>3||values[9]<0||values[9]>3)return null;
        if(PausedCheckpoint(epoch,values[1])!=null)return values; return null;
    }
    /// <summary>
    /// The state file is written before commit.bin, so it is already in place when the commit
    /// appears. The commit carries the epoch, both ports and side 0 or 1.
    /// </summary>
    public void PreparePlayer(int epoch,int nativePort,int proxyPort,int side,byte[] checkpoint){
        if(epoch<1||nativePort<1024||nativePort>65535||proxyPort<1024||proxyPort>65535||side<0||side>1)throw new ArgumentException("Invalid replacement player.");
        ReplayCapture.ArcadeStateHash(checkpoint); Atomic(EpochPath(epoch,"state"),checkpoint); Command("commit.bin",0x31575243,epoch,nativePort,proxyPort,side,0);
    }
    /// <summary>
    /// Viewer commits use side 2 with -1 in the last field; RecoverViewer uses -2. Both need the
    /// epoch's replay file to exist first.
    /// </summary>
    public void PrepareViewer(int epoch){
        if(epoch<1||!File.Exists(EpochPath(epoch,"replay")))throw new IOException("Replacement spectator history is not prepared.");
        Command("commit.bin",0x31575243,epoch,0,0,2,-1);
    }
    public void RecoverViewer(int epoch){
        if(epoch<1||!File.Exists(EpochPath(epoch,"replay")))throw new IOException("Confirmed recovery history is not prepared.");
        Command("commit.bin",0x31575243,epoch,0,0,2,-2);
    }
    public bool PeerLost(int epoch){ var d=Read(Path.Combine(DirectoryPath,"epoch"+epoch+".peer-lost"),8); return d!=null&&BitConverter.ToInt32(d,0)==epoch; }
    /// <summary>
    /// A parked emulator stays open between matches and keeps the settings it started with.
    /// </summary>
    public bool Persistent { get { return Read(Path.Combine(DirectoryPath,"parked"),8)!=null; } }
    /// <summary>
    /// Reads the parked file right after writing the request, without waiting. It returns true only
    /// if the emulator has already reported this epoch as parked.
    /// </summary>
    public bool Park(int epoch){ Command("park.bin",0x314B5250,epoch); var d=Read(Path.Combine(DirectoryPath,"parked"),8); return d!=null&&BitConverter.ToInt32(d,0)==epoch; }
    public void Resume(int epoch){ if(PausedCheckpoint(epoch,0)==null)throw new IOException("The replacement emulator has not prepared its checkpoint."); Command("resume.bin",0x31525343,epoch,0); }
    /// <summary>
    /// Meant for repeated polling. A new epoch or generation withdraws the old offer and writes a
    /// fresh one, while the same pair only checks ready.accepted. It returns true once per offer.
    /// For example, Ready(3,2,true,25000) writes a 10000 ms timeout, and a ready.accepted holding 3
    /// and 2 then makes one call return true.
    /// </summary>
    public bool Ready(int epoch, int generation, bool eligible, int remainingMs){
        if(!eligible||remainingMs<=0){ CancelReady(); return false; }
        if(epoch<0||generation<1)throw new ArgumentException("Invalid Ready offer.");
        if(epoch!=readyEpoch||generation!=readyGeneration){ CancelReady(); readyEpoch=epoch;readyGeneration=generation;readyReceived=false;Command("ready.bin",0x31594452,epoch,generation,Math.Min(10000,remainingMs)); readyArmed=true; }
        if(!readyArmed||readyReceived)return false;
        var accepted=Read(Path.Combine(DirectoryPath,"ready.accepted"),8);
        if(accepted==null||BitConverter.ToInt32(accepted,0)!=epoch||BitConverter.ToInt32(accepted,4)!=generation)return false;
        readyReceived=true; return true;
    }
    /// <summary>
    /// Rewrites ready.bin for the armed pair with timeout 0, and does nothing when no offer is
    /// armed.
    /// </summary>
    public void CancelReady(){ if(readyArmed){ Command("ready.bin",0x31594452,readyEpoch,readyGeneration,0); readyArmed=false; } }
}
public sealed class CrewEpochReplay {
    readonly string source; readonly int start; readonly byte[] checkpoint; readonly System.Threading.Tasks.Task worker;
    public string Error { get; private set; }
    public readonly string Path; public int Frames { get; private set; }
    /// <summary>
    /// seal stays -1 until Seal is called, and it changes only under gate together with Frames.
    /// </summary>
    public volatile bool Initialized, Sealed; volatile bool stopping; readonly object gate=new object(); int seal=-1;
    /// <summary>
    /// The state is cloned, so later changes by the caller don't reach the written checkpoint. The
    /// copying task starts at once.
    /// </summary>
    public CrewEpochReplay(string wholeMatch, string target, int from, byte[] state){
        if(from<0||from>10000000)throw new ArgumentException("Invalid replay boundary.");
        ReplayCapture.ArcadeStateHash(state); source=System.IO.Path.GetFullPath(wholeMatch); Path=System.IO.Path.GetFullPath(target);
        if(source==Path)throw new ArgumentException("Epoch replay must have its own file."); start=from; checkpoint=(byte[])state.Clone();
        worker=System.Threading.Tasks.Task.Run(Run);
    }
    /// <summary>
    /// Converts to a count relative to start, so with start 600, Seal(900) fixes 300 frames.
    /// Repeating the same value is allowed. A different value, or a count below the frames already
    /// copied, throws.
    /// </summary>
    public void Seal(int wholeMatchFrame){ lock(gate){ int frame=wholeMatchFrame-start; if(frame<1||frame>10000000||(seal>=0&&seal!=frame)||frame<Frames)throw new IOException("Contradictory spectator boundary."); seal=frame; } }
    /// <summary>
    /// Only asks the loop to exit at its next check. Failures surface through Error, not through
    /// the returned task.
    /// </summary>
    public System.Threading.Tasks.Task StopAsync(){ stopping=true; return worker; }
    void Run(){
        try {
            using (var read=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using (var input=new BinaryReader(read)){
                // The source header is 20 bytes: the marker, the state size, the record size, and
                // a frame-count field that is skipped.
                if(read.Length<20||System.Text.Encoding.ASCII.GetString(input.ReadBytes(8))!="INFRPL1\0")throw new IOException("Invalid whole-match replay.");
                int size=input.ReadInt32(),inputSize=input.ReadInt32(); input.ReadInt32();
                if(size!=checkpoint.Length||inputSize!=20||read.Length<20L+size+(long)start*inputSize)throw new IOException("Incomplete prior graphics history.");
                // Skips the header, the source state and the first start records. For example,
                // with size 1000 and start 600 the position is 20+1000+12000=13020.
                read.Position=20+size+(long)start*inputSize;
                using (var write=new FileStream(Path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.ReadWrite)) using (var output=new BinaryWriter(write)){
                    // The frame-count field holds 10000000 until sealing. CreateNew makes an
                    // existing target fail, which ends in Error.
                    output.Write(System.Text.Encoding.ASCII.GetBytes("INFRPL1\0")); output.Write(checkpoint.Length); output.Write(inputSize); output.Write(10000000); output.Write(checkpoint); output.Flush(); Initialized=true;
                    // 65520 bytes hold exactly 3276 records of 20 bytes.
                    var buffer=new byte[65520];
                    while(!stopping){
                        lock(gate){
                            // Only whole records are counted, so a partly appended record waits
                            // for the next pass. Once sealed, copying stops at sealAt minus
                            // Frames.
                            long available=(read.Length-read.Position)/inputSize; int sealAt=seal; if(sealAt>=0)available=Math.Min(available,sealAt-Frames);
                            int count=(int)Math.Min(buffer.Length,available*inputSize);
                            if(count>0){int got=read.Read(buffer,0,count);if(got!=count)throw new IOException("The immutable replay prefix changed.");output.Write(buffer,0,count);output.Flush();Frames+=count/inputSize;}
                            // The real count overwrites the placeholder at offset 16, and the
                            // write position is restored before the loop exits.
                            if(sealAt>=0&&Frames==sealAt){long position=write.Position;write.Position=16;output.Write(sealAt);output.Flush();write.Position=position;Sealed=true;break;}
                        }
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        } catch(Exception exception){ Error=exception.Message; }
    }
}
public sealed class RoomHudWriter {
    /// <summary>
    /// The sequence rises with each write and skips 0 after wrapping.
    /// </summary>
    readonly string path; uint sequence;
    public RoomHudWriter(string target){ path=target; }
    /// <summary>
    /// The layout is a marker at 0, the sequence at 4, 4000 at 8, and UTF-16 text from 12. At most
    /// 299 chars take 598 bytes and end at 610, so the last two bytes stay zero.
    /// </summary>
    public void Write(string text){ var data=new byte[612]; Array.Copy(BitConverter.GetBytes(0x31444852),data,4); if(++sequence==0)sequence=1;Array.Copy(BitConverter.GetBytes(sequence),0,data,4,4);Array.Copy(BitConverter.GetBytes(4000),0,data,8,4);var bytes=System.Text.Encoding.Unicode.GetBytes(Limit(text,299));Array.Copy(bytes,0,data,12,bytes.Length); NativeCrewRuntime.Atomic(path,data); }
    /// <summary>
    /// Null becomes empty, and a high surrogate left at the cut is dropped. For example, length 5
    /// with a high surrogate at index 4 keeps 4 chars.
    /// </summary>
    public static string Limit(string text, int length){ text=text??""; if(text.Length<=length)return text; if(length>0&&char.IsHighSurrogate(text[length-1]))length--; return text.Substring(0,length); }
    /// <summary>
    /// Control characters become spaces before the 12-char limit is applied.
    /// </summary>
    public static string Name(string value){ return Limit(new string((value??"").Select(c=>char.IsControl(c)?' ':c).ToArray()),12); }
}
}
