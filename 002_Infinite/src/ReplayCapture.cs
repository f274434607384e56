/*
 * Records a replay by tailing a binary event journal on a background task that the constructor
 * starts. Inputs wait in a pending map until netcode statistics or an agreed handover boundary
 * show they can no longer change. Commit then appends them to a ".infr.partial" file whose header
 * keeps a running frame count. Other threads reach the worker's state only through queued
 * commands, which the worker runs between journal passes, and FinishAsync ends the loop. At the
 * end the file is renamed, hashed and described in a JSON metadata file; static helpers later
 * recover files left by a killed process and validate finished replays.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace Infinite
{
    /// <summary>
    /// One instance owns one recording; the journal, the pending maps and the output file are
    /// touched only on the worker task, including queued commands and shutdown, so they need no
    /// locks.
    /// </summary>
    public sealed class ReplayCapture
    {
        /// <summary>
        /// Journal is the event log read here; Partial is the replay being written, renamed without
        /// its ".partial" suffix at the end; Metadata is the JSON sidecar rewritten on finish.
        /// </summary>
        public readonly string Journal, Partial, Metadata;
        /// <summary>
        /// Set at most once, by Commit when confirmed observations match a finished match, and read
        /// from other threads, hence volatile.
        /// </summary>
        private volatile NativeMatchResult nativeResult;
        private volatile int stateFailures;
        /// <summary>
        /// Holds the first failure message; once set, queued commands fail and the final status
        /// becomes "Incomplete".
        /// </summary>
        public string Error { get; private set; }
        /// <summary>
        /// Count of frames written to the replay in absolute numbering, so after a resume it starts
        /// at the continuation frame.
        /// </summary>
        public int Frames { get; private set; }

        /// <summary>
        /// Becomes true once the replay header and starting state have been written.
        /// </summary>
        public bool Initialized { get; private set; }

        public NativeMatchResult NativeResult { get { return nativeResult; } }
        /// <summary>
        /// -1 until the first desync report; later reports are ignored.
        /// </summary>
        public int DesyncFrame { get { return desyncFrame; } }

        public bool DesyncExact { get; private set; }
        public int StateFailures { get { return stateFailures; } }
        public int FirstStateFailure { get; private set; }
        public string FirstStateFailureKind { get; private set; }
        public bool PeerWithoutCheck { get; private set; }
        /// <summary>
        /// Desync or state-failure evidence keeps the journal on disk and adds sync details to the
        /// metadata.
        /// </summary>
        public bool KeepsEvidence { get { return desyncFrame >= 0 || stateFailures > 0; } }
        private readonly Dictionary<string, object> metadata;
        /// <summary>
        /// True between a confirmed observation that opens a battle and one that leaves the
        /// required mode; only then can a match result be taken.
        /// </summary>
        private bool nativeBattle;
        private volatile int desyncFrame = -1;
        private readonly Task worker;
        /// <summary>
        /// Set by FinishAsync or at shutdown; until then the worker keeps polling the journal.
        /// </summary>
        private volatile bool finished;
        /// <summary>
        /// Set by FinishAsync; a "Saved" status needs both this and no Error.
        /// </summary>
        private bool cleanExit;
        /// <summary>
        /// Received but unconfirmed inputs by absolute frame; a later event for the same frame
        /// replaces the bytes, and Commit removes entries as it writes them.
        /// </summary>
        private readonly SortedDictionary<int, byte[]> pending = new SortedDictionary<int, byte[]>();
        public readonly ConcurrentQueue<RankedGameResult> RankedResults = new ConcurrentQueue<RankedGameResult>();
        private readonly RankedGameTracker rankedTracker = new RankedGameTracker();
        /// <summary>
        /// Ranked and native observations wait here until their frame is committed, so only inputs
        /// that can no longer roll back drive results.
        /// </summary>
        private readonly SortedDictionary<int, int[]> rankedSignals = new SortedDictionary<int, int[]>();
        private readonly SortedDictionary<int, int[]> nativeSignals = new SortedDictionary<int, int[]>();
        /// <summary>
        /// Actions from other threads; commandGate orders their enqueueing against the worker's
        /// final close.
        /// </summary>
        private readonly ConcurrentQueue<Action> commands = new ConcurrentQueue<Action>();
        private readonly object commandGate = new object();
        private FileStream input, output;
        private BinaryReader reader;
        private BinaryWriter writer;
        /// <summary>
        /// inputSize is the fixed byte length of every frame's input; highestFrame is the largest
        /// absolute frame received, bounding how far Commit and InputHash may go.
        /// </summary>
        private int inputSize, highestFrame;
        /// <summary>
        /// Starting state written after the header; set by the first type 1 event or, for a resume,
        /// read from the earlier prefix.
        /// </summary>
        private byte[] initial;
        private readonly ReplayContinuation continuation;
        /// <summary>
        /// Absolute frame that journal frame 0 maps to; 0 for a fresh recording.
        /// </summary>
        private readonly int baseFrame;
        /// <summary>
        /// A journal path passed in by the caller is never deleted here.
        /// </summary>
        private readonly bool externalJournal;
        /// <summary>
        /// epochInitial records that this journal has delivered its starting-state event;
        /// commandsClosed refuses new commands once the worker begins shutting down.
        /// </summary>
        private bool epochInitial, commandsClosed;
        /// <summary>
        /// Writes the metadata file with status "Recording" before the worker starts, so it exists
        /// for the final File.Replace and for RecoverInterrupted. A UTC timestamp plus a GUID forms
        /// the shared name stem of the partial, metadata and, unless one is given, journal files.
        /// </summary>
        public ReplayCapture(string directory, Dictionary<string, object> info, ReplayContinuation resume = null, string journal = null)
        {
            Directory.CreateDirectory(directory);
            string stem = Path.Combine(directory,
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            continuation = resume;
            // A resume numbers frames from the continuation's frame, so all replay frame numbers
            // are absolute.
            baseFrame = resume == null ? 0 : resume.Frame;
            externalJournal = journal != null;
            Journal = journal == null ? stem + ".journal" : Path.GetFullPath(journal);
            Partial = stem + ".infr.partial";
            Metadata = stem + ".json";
            metadata = new Dictionary<string, object>(info);
            metadata["format"] = 1;
            metadata["started"] = DateTime.UtcNow.ToString("o");
            metadata["status"] = "Recording";
            var current = Process.GetCurrentProcess();
            try
            {
                // The process id together with its start time lets RecoverInterrupted tell a live
                // owner from a later process that reused the id.
                metadata["owner_pid"] = current.Id;
                metadata["owner_started"] = current.StartTime.ToUniversalTime().Ticks.ToString();
            }
            finally { if (current != null) current.Dispose(); }
            File.WriteAllText(Metadata, Wire.Json(metadata));
            worker = Task.Run(Run);
        }
        /// <summary>
        /// Lowercase hexadecimal SHA-256 of a buffer, the same format as FileHash and the digests
        /// stored in metadata.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static string FileHash(string path)
        {
            using (var file = File.OpenRead(path))
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Digest used to compare checkpoints. When NativeState.RamOffset reports the layout as
        /// unknown, byte 12 and the 512 bytes from offset 536 to 1047 are left out, so two states
        /// differing only there compare equal; otherwise every byte is hashed. A negative offset
        /// rejects the state outright.
        /// </summary>
        public static string ArcadeStateHash(byte[] state)
        {
            bool unknown;
            if (NativeState.RamOffset(state, 0, state == null ? 0 : state.Length,
                out unknown) < 0) throw new IOException("Incompatible native checkpoint.");
            using (SHA256 hash = SHA256.Create())
            {
                if (unknown)
                {
                    hash.TransformBlock(state, 0, 12, null, 0);
                    hash.TransformBlock(state, 13, 523, null, 0);
                    hash.TransformFinalBlock(state, 1048, state.Length - 1048);
                }
                else hash.TransformFinalBlock(state, 0, state.Length);
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Runs action on the worker thread and exposes its outcome as a task. Checking finished
        /// and commandsClosed under commandGate means a command is either refused at once or queued
        /// before the worker's last RunCommands, so no task is left pending. A command also fails
        /// if an error has been recorded by the time it runs.
        /// </summary>
        private Task<T> Command<T>(Func<T> action)
        {
            var completion = new TaskCompletionSource<T>();
            lock (commandGate)
            {
                if (finished || commandsClosed)
                {
                    completion.SetException(new IOException(Error ?? "The recorder has ended."));
                    return completion.Task;
                }
                commands.Enqueue(() => {
                    try
                    {
                        if (Error != null) throw new IOException(Error);
                        completion.SetResult(action());
                    }
                    catch (Exception failure) { completion.SetException(failure); }
                });
                return completion.Task;
            }
        }

        /// <summary>
        /// Called on the worker between journal passes and once more during shutdown.
        /// </summary>
        private void RunCommands()
        {
            Action command;
            while (commands.TryDequeue(out command)) command();
        }

        /// <summary>
        /// Digest over the input bytes of absolute frames 0 to before-1: the committed part is
        /// streamed from the partial file after its 20-byte header and starting state, the rest
        /// comes from pending. For example, with 100 frames committed and 4-byte inputs, before =
        /// 103 hashes 400 file bytes, then pending frames 100, 101 and 102.
        /// </summary>
        private string InputHash(int before)
        {
            if (writer == null || before < Frames || before > highestFrame + 1)
                throw new IOException("The confirmed boundary has not reached the recorder.");
            // Flushing first lets the separate read handle see every committed byte.
            writer.Flush();
            using (var hash = SHA256.Create())
            {
                using (var prefix = new FileStream(Partial, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    prefix.Position = 20 + initial.Length;
                    long remaining = (long)Frames * inputSize;
                    byte[] block = new byte[65536];
                    while (remaining > 0)
                    {
                        int read = prefix.Read(block, 0,
                            (int)Math.Min(remaining, block.Length));
                        if (read == 0) throw new IOException(
                            "Incomplete recorded prefix.");
                        hash.TransformBlock(block, 0, read, null, 0);
                        remaining -= read;
                    }
                }
                // Each uncommitted frame must already be present with the full input length; a gap
                // makes the digest impossible.
                for (int f = Frames; f < before; f++)
                {
                    byte[] bytes;
                    if (!pending.TryGetValue(f, out bytes) || bytes.Length != inputSize)
                        throw new IOException("The boundary input prefix has a gap.");
                    hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds a handover boundary at an absolute frame. The checkpoint array is copied now, so
        /// later changes by the caller don't reach the boundary, while the input digest is computed
        /// on the worker; overflow of the frame sum faults the task.
        /// </summary>
        public Task<CrewReplayBoundary> PrepareBoundaryAsync(int localFrame, byte[] checkpoint)
        {
            byte[] copy = checkpoint == null ? null : (byte[])checkpoint.Clone();
            return Command(() => checked(new CrewReplayBoundary(baseFrame + localFrame, copy,
                InputHash(baseFrame + localFrame))));
        }

        /// <summary>
        /// Accepts a boundary only if its state digest still matches its checkpoint and the inputs
        /// up to its frame still hash to the agreed value. It then commits every frame before it
        /// and returns the new committed count; any mismatch faults the task.
        /// </summary>
        public Task<int> ConfirmBoundaryAsync(CrewReplayBoundary boundary)
        {
            return Command(() => {
                if (boundary == null || boundary.State != ArcadeStateHash(boundary.Checkpoint)
                    || boundary.Inputs != InputHash(boundary.Frame))
                    throw new IOException("The agreed handover prefix changed.");
                Commit(boundary.Frame);
                return Frames;
            });
        }

        /// <summary>
        /// Starts a continued recording from an earlier replay prefix. The new partial file
        /// receives the old state size, input size and starting state plus every old input, with
        /// the frame count set to baseFrame, and the recomputed input digest must equal
        /// continuation.Inputs. The old file's length must be exactly header plus state plus
        /// baseFrame inputs, so a prefix with extra or missing frames is refused.
        /// </summary>
        private void ResumePrefix()
        {
            if (continuation == null) return;
            using (var old = new FileStream(continuation.Prefix, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var r = new BinaryReader(old))
            {
                if (old.Length < 20 || Encoding.ASCII.GetString(r.ReadBytes(8)) != "INFRPL1\0")
                    Fail("Invalid continuation prefix.");
                int stateSize = r.ReadInt32();
                inputSize = r.ReadInt32();
                // The old stored frame count is skipped; the length check below decides how many
                // frames the file holds.
                r.ReadInt32();
                if (stateSize != continuation.Checkpoint.Length ||
                    inputSize < 1 || inputSize > 128 ||
                    old.Length != 20L + stateSize + (long)baseFrame * inputSize)
                    Fail("Incomplete continuation history.");
                initial = r.ReadBytes(stateSize);
                // Only the first 12 bytes of the old starting state are compared with the
                // checkpoint.
                if (!initial.Take(12).SequenceEqual(continuation.Checkpoint.Take(12)))
                    Fail("Incompatible continuation state.");
                output = new FileStream(Partial, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.Read);
                writer = new BinaryWriter(output);
                writer.Write(Encoding.ASCII.GetBytes("INFRPL1\0"));
                writer.Write(stateSize); writer.Write(inputSize); writer.Write(baseFrame);
                writer.Write(initial);
                // The reader stands right after the starting state, so only input entries are
                // copied.
                old.CopyTo(output);
                writer.Flush();
                Frames = baseFrame; highestFrame = baseFrame - 1;
                // With before equal to Frames, InputHash reads only the copied file prefix.
                if (InputHash(baseFrame) != continuation.Inputs)
                    Fail("The continuation input digest differs from the agreed prefix.");
                metadata["state_sha256"] = Hash(initial);
                Initialized = true;
            }
        }

        /// <summary>
        /// Records the message for the final status and later commands, then throws so the worker
        /// stops.
        /// </summary>
        private void Fail(string message)
        {
            Error = message;
            throw new IOException(message);
        }

        /// <summary>
        /// Worker loop. It waits up to 20 seconds for the journal file and checks its 8-byte tag.
        /// It then repeatedly reads whole events: a 12-byte header of type, journal-relative frame
        /// and payload length, followed by the payload. After finish is requested it keeps draining
        /// until a pass reads no complete event, then closes commands, runs those still queued and
        /// finalizes the file.
        /// </summary>
        private void Run()
        {
            try
            {
            ResumePrefix();
            Stopwatch opened = Stopwatch.StartNew();
            while (!File.Exists(Journal) && !finished)
            {
                if (opened.Elapsed.TotalSeconds > 20)
                    Fail("The emulator could not start recording.");
                Thread.Sleep(100);
            }
            // Finish was requested before the journal appeared; the finally block still finalizes.
            if (!File.Exists(Journal)) return;
            input = new FileStream(Journal, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            reader = new BinaryReader(input);
            while (input.Length < 8 && !finished) Thread.Sleep(50);
            if (input.Length < 8 || Encoding.ASCII.GetString(reader.ReadBytes(8)) != "INFJRN1\0")
                Fail("Invalid recorder journal.");
            while (true)
            {
                bool complete = false;
                // Fewer than 12 bytes means the next header is still being written.
                while (input.Length - input.Position >= 12)
                {
                    long start = input.Position;
                    int type = reader.ReadInt32(), relative = reader.ReadInt32();
                    int payload = reader.ReadInt32();
                    // Relative journal frames become absolute by adding baseFrame; checked
                    // arithmetic turns overflow into a failure.
                    int number = checked(baseFrame + relative);
                    if (number < 0 || number > 10000000 || payload < 0 || payload > 16777216)
                        Fail("Invalid recorder event.");
                    if (input.Length - input.Position < payload)
                    {
                        input.Position = start;
                        break;
                    }
                    byte[] data = reader.ReadBytes(payload);
                    complete = true;
                    switch (type)
                    {
                        // Starting state: only one per journal and only at relative frame 0. A
                        // resumed recording must start from a state that hashes like the agreed
                        // checkpoint, and it keeps the earlier prefix's state as the replay's
                        // starting state.
                        case 1:
                            if (epochInitial || relative != 0 || payload < 24)
                                Fail("Recording has an incompatible starting state.");
                            epochInitial = true;
                            if (continuation != null)
                            {
                                if (ArcadeStateHash(data) != ArcadeStateHash(continuation.Checkpoint))
                                    Fail("The new native session did not start at the agreed checkpoint.");
                            }
                            else
                            {
                                if (initial != null)
                                    Fail("Duplicate replay initialization.");
                                initial = data;
                                metadata["state_sha256"] = Hash(data);
                            }
                            break;
                        // Input for one frame: 1 to 128 bytes, after the starting state. Frames
                        // already committed cannot change, and at most 4096 distinct frames may
                        // wait, though replacing one already waiting is allowed.
                        case 2:
                            if (payload < 1 || payload > 128 || initial == null || !epochInitial)
                                Fail("Invalid replay inputs.");
                            if (number < Frames)
                                Fail("Recording stopped: a correction arrived after the confirmed input boundary.");
                            if (pending.Count >= 4096 && !pending.ContainsKey(number))
                                Fail("Recording fell too far behind.");
                            pending[number] = data;
                            highestFrame = Math.Max(highestFrame, number);
                            break;
                        case 7:
                            if (payload != 28) Fail("Unknown netcode statistics.");
                            int window = BitConverter.ToInt32(data, 0);
                            // Nothing inside the prediction window can be
                            // corrected.
                            if (window < 0 || window > 4096) Fail("Invalid prediction window.");
                            // Commits everything older than the window plus two frames; an event
                            // at frame 500 with window 8 commits frames before 490. Math.Max keeps
                            // the bound from going negative early on.
                            Commit(Math.Max(0, number - window - 2));
                            break;
                        case 9:
                            // Stops with Error set; whatever was committed stays in the partial
                            // file and is finalized as incomplete.
                            Fail("The replay writer stopped. A recoverable prefix was kept.");
                            break;
                        case 10:
                            // Fourteen 32-bit values held until their frame commits; events for
                            // already committed frames are rejected.
                            if (payload != 56 || number < Frames)
                                Fail("Invalid native match observation.");
                            if (nativeSignals.Count >= 4096 && !nativeSignals.ContainsKey(number))
                                Fail("Native match observations fell behind.");
                            int[] sample = new int[14];
                            for (int j = 0; j < 14; j++) sample[j] = BitConverter.ToInt32(data, j * 4);
                            nativeSignals[number] = sample;
                            break;
                        case 11:
                            // Eight 32-bit values handed to the ranked tracker once their frame
                            // commits.
                            if (payload != 32 || number < Frames)
                                Fail("Invalid ranked observation.");
                            if (rankedSignals.Count >= 4096 && !rankedSignals.ContainsKey(number))
                                Fail("Ranked observations fell behind.");
                            int[] values = new int[8];
                            for (int j = 0; j < 8; j++)
                                values[j] = BitConverter.ToInt32(data, j * 4);
                            rankedSignals[number] = values;
                            break;
                        case 5:
                            // Only the length is checked; the snapshot itself is not kept.
                            if (initial == null || payload != initial.Length)
                                Fail("Invalid proof snapshot.");
                            break;
                        case 13:
                            // Only the first report counts: its frame is the int at offset 0, made
                            // absolute, and an int of 1 at offset 24 marks the frame as exact.
                            if (payload != 28) Fail("Invalid desync report.");
                            if (desyncFrame >= 0) break;
                            DesyncExact = BitConverter.ToInt32(data, 24) == 1;
                            desyncFrame = checked(baseFrame + BitConverter.ToInt32(data, 0));
                            break;
                        case 14:
                            // The first failure's frame comes from offset 4 and its kind from
                            // offset 0, where 1 means save and any other value load; every report
                            // adds to the count.
                            if (payload != 12) Fail("Invalid rollback state failure.");
                            if (stateFailures == 0)
                            {
                                FirstStateFailure = checked(baseFrame +
                                    BitConverter.ToInt32(data, 4));
                                FirstStateFailureKind =
                                    BitConverter.ToInt32(data, 0) == 1 ? "save" : "load";
                            }
                            stateFailures++;
                            break;
                        case 16:
                            if (payload != 12) Fail("Invalid desync note.");
                            // Only a note whose first int is 4 sets PeerWithoutCheck.
                            if (BitConverter.ToInt32(data, 0) != 4) break;
                            PeerWithoutCheck = true;
                            break;
                        case 8:
                            if (payload != 12) Fail("Invalid input layout note.");
                            break;
                        case 3: case 4: case 6: break; // advisory notes
                        default: Fail("Unknown recorder event.");
                            break;
                    }
                }
                RunCommands();
                // After finish, one pass with no complete event means the journal is drained.
                if (finished && !complete) break;
                if (!finished) Thread.Sleep(100);
            }
            }
            catch (Exception error) { if (Error == null) Error = error.Message; }
            finally
            {
                // Closing under the gate means any command that Command accepted is already queued
                // before the run below.
                bool locked = false;
                try { Monitor.Enter(commandGate, ref locked); commandsClosed = true; }
                finally { if (locked) Monitor.Exit(commandGate); }
                finished = true;
                RunCommands();
                // Disposing the reader also closes its stream; the stream is closed directly only
                // when no reader was made.
                if (reader != null) reader.Dispose(); else if (input != null) input.Dispose();
                try
                {
                    // A finalization failure is kept in Error for callers, and the writer is still
                    // disposed afterwards.
                    try { FinalizeFile(); }
                    catch (Exception error) { Error = error.Message; }
                }
                finally
                {
                    if (writer != null) writer.Dispose(); else if (output != null) output.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes pending inputs for every frame below before, in order, clamped to highestFrame+1.
        /// With Frames 10, highestFrame 14 and before 20, frames 10 to 14 are written and Frames
        /// becomes 15. Each frame must be present, and every frame must match the input size taken
        /// from the first. Afterwards, observations for committed frames are processed in frame
        /// order.
        /// </summary>
        private void Commit(int before)
        {
            if (before > highestFrame + 1) before = highestFrame + 1;
            while (Frames < before)
            {
                byte[] bytes;
                if (!pending.TryGetValue(Frames, out bytes))
                    Fail("Recording has a gap in its input history.");
                // For a fresh recording the header is written here: an 8-byte tag, the state
                // length, the input size, a zero frame count at offset 16 patched below, then the
                // starting state. initial is already set, since type 2 events require it.
                if (writer == null)
                {
                    inputSize = bytes.Length;
                    output = new FileStream(Partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                    writer = new BinaryWriter(output);
                    writer.Write(Encoding.ASCII.GetBytes("INFRPL1\0"));
                    writer.Write(initial.Length); writer.Write(inputSize); writer.Write(0);
                    writer.Write(initial);
                    Initialized = true;
                }
                if (bytes.Length != inputSize)
                    Fail("The game's input layout changed during recording.");
                writer.Write(bytes);
                pending.Remove(Frames);
                Frames++;
            }
            if (writer != null)
            {
                long position = output.Position;
                // Keep the header's count equal to the committed data, so an
                // abrupt process exit loses at most frames not yet reported.
                output.Position = 16;
                writer.Write(Frames);
                output.Position = position;
                writer.Flush();
            }
            // ToArray snapshots the keys so entries can be removed while iterating; TakeWhile
            // stops at the first uncommitted frame because the keys are sorted.
            foreach (int number in rankedSignals.Keys.TakeWhile(f => f < Frames).ToArray())
            {
                RankedGameResult result = rankedTracker.Observe(
                    number, rankedSignals[number]);
                rankedSignals.Remove(number);
                if (result != null) RankedResults.Enqueue(result);
            }
            // A result is taken once per recording. s[0]=2 with s[2]=1 keeps the battle flag
            // alive, and s[1]=2 with s[3]=1 opens a battle. A result needs s[1]=6, s[3]=0, a seat
            // of 0 or 1 in s[6] and the other seat in s[7]. That seat's entry among s[4]/s[5] must
            // be exactly 3 and the other's 0 to 2.
            foreach (int number in nativeSignals.Keys.TakeWhile(f => f < Frames).ToArray())
            {
                int[] s = nativeSignals[number];
                nativeSignals.Remove(number);
                if (s[0] != 2 || s[2] != 1)
                {
                    nativeBattle = false;
                    continue;
                }
                if (s[1] == 2 && s[3] == 1) { nativeBattle = true; continue; }
                int seat = s[6];
                if (nativeResult == null && nativeBattle && s[1] == 6 &&
                    s[3] == 0 && seat >= 0 && seat <= 1 &&
                    s[7] == 1 - seat && s[4 + seat] == 3 && s[5 - seat] >= 0 && s[5 - seat] < 3)
                    nativeResult = new NativeMatchResult(number, seat, s[4], s[5]);
            }
        }

        /// <summary>
        /// Stripping ".partial" gives the ".infr" name. The file is flushed to disk and renamed if
        /// any frame was committed, then the metadata is rewritten through a temporary file and
        /// File.Replace, so the old JSON is swapped for a complete new one. The journal is deleted
        /// only when nothing failed, it was not supplied by the caller, and no evidence must be
        /// kept.
        /// </summary>
        private void FinalizeFile()
        {
            string final = Partial.Substring(0, Partial.Length - 8);
            if (writer != null)
            {
                writer.Flush();
                output.Flush(true);
                writer.Dispose(); writer = null; output = null;
            }
            // After a resume Frames already includes the copied prefix.
            if (Frames > 0)
            {
                File.Move(Partial, final);
                metadata["file"] = Path.GetFileName(final);
                metadata["sha256"] = FileHash(final);
                metadata["frames"] = Frames;
                // "Saved" needs both a clean exit reported to FinishAsync and no error.
                metadata["status"] = Error == null && cleanExit ? "Saved" : "Incomplete";
            }
            else metadata["status"] = "No confirmed frames";
            if (Error != null) metadata["error"] = Error;
            if (KeepsEvidence)
            {
                metadata["sync"] = desyncFrame >= 0
                    ? "out of sync from frame " + desyncFrame + (DesyncExact ? "" : " (block start)")
                    : "rollback state failures";
                if (desyncFrame >= 0) metadata["desync_frame"] = desyncFrame;
                if (stateFailures > 0)
                {
                    metadata["state_failures"] = stateFailures;
                    metadata["first_state_failure"] = FirstStateFailure;
                    metadata["first_state_failure_kind"] = FirstStateFailureKind;
                }
                metadata["journal"] = Path.GetFileName(Journal);
            }
            string temporary = Metadata + ".tmp";
            File.WriteAllText(temporary, Wire.Json(metadata));
            File.Replace(temporary, Metadata, null);
            if (Error == null && !externalJournal && !KeepsEvidence && File.Exists(Journal)) File.Delete(Journal);
        }

        /// <summary>
        /// Signals the worker to drain the journal and stop; the returned task completes after
        /// finalization, and exitedNormally decides between "Saved" and "Incomplete".
        /// </summary>
        public Task FinishAsync(bool exitedNormally)
        {
            cleanExit = exitedNormally;
            finished = true;
            return worker;
        }

        /// <summary>Finalize recordings whose client was force-closed.</summary>
        public static void RecoverInterrupted(string directory)
        {
            // Each small metadata file still marked "Recording" whose owner process is gone has
            // its replay cut to whole input entries and renamed to ".infr". The metadata is then
            // marked "Incomplete"; errors on one file are swallowed so the scan continues.
            foreach (string path in Directory.GetFiles(directory, "*.json"))
            {
                try
                {
                    if (new FileInfo(path).Length > 16 * 1024) continue;
                    var metadata = Wire.Parse(File.ReadAllText(path));
                    if (Wire.S(metadata, "status") != "Recording" ||
                        !metadata.ContainsKey("owner_pid")) continue;
                    int ownerId;
                    if (!int.TryParse(Wire.S(metadata, "owner_pid"), out ownerId) || ownerId < 1) continue;
                    // A missing process or one whose start time differs counts as gone; a
                    // Win32Exception while reading the start time is treated as still running, so
                    // the file is left alone.
                    bool active = false;
                    try
                    {
                        var owner = Process.GetProcessById(ownerId);
                        try
                        { active = owner.StartTime.ToUniversalTime().Ticks.ToString() ==
                              Wire.S(metadata, "owner_started"); }
                        finally { if (owner != null) owner.Dispose(); }
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { active = true; }
                    if (active) continue;
                    string stem = Path.Combine(Path.GetDirectoryName(path),
                        Path.GetFileNameWithoutExtension(path));
                    string source = stem + ".infr.partial", destination = stem + ".infr";
                    // An existing ".infr" means the file was renamed before its metadata was
                    // updated, so it is repaired in place.
                    string working = File.Exists(destination) ? destination : source;
                    if (!File.Exists(working)) continue;
                    int frames;
                    int stateSize, entrySize;
                    string stateHash;
                    using (var file = new FileStream(working, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.None))
                    using (var reader = new BinaryReader(file))
                    {
                        if (file.Length < 20 || Encoding.ASCII.GetString(
                            reader.ReadBytes(8)) != "INFRPL1\0") continue;
                        stateSize = reader.ReadInt32(); entrySize = reader.ReadInt32();
                        frames = reader.ReadInt32();
                        if (stateSize < 24 || stateSize > 16 * 1024 * 1024 ||
                            entrySize < 1 || entrySize > 128 || frames < 1 ||
                            frames > 10000000 || file.Length < 20L + stateSize) continue;
                        // Keeps the smaller of the header count and the whole entries present.
                        // With a 1000-byte state, 4-byte entries, a header count of 5 and a
                        // 1030-byte file, (1030 - 20 - 1000) / 4 = 2 frames remain; the file is
                        // cut to 1028 bytes and the header rewritten to 2.
                        frames = (int)Math.Min(frames, (file.Length - 20L - stateSize) / entrySize);
                        if (frames < 1) continue;
                        stateHash = Hash(reader.ReadBytes(stateSize));
                        file.SetLength(20L + stateSize + (long)entrySize * frames);
                        file.Position = 16; byte[] fixedCount = BitConverter.GetBytes(frames);
                        file.Write(fixedCount, 0, fixedCount.Length); file.Flush(true);
                    }
                    if (working == source) File.Move(source, destination);
                    metadata["state_sha256"] = stateHash;
                    metadata["file"] = Path.GetFileName(destination);
                    metadata["frames"] = frames;
                    metadata["sha256"] = FileHash(destination);
                    metadata["status"] = "Incomplete";
                    metadata["error"] = "Recovered the confirmed prefix after the client stopped.";
                    string temporary = path + ".recovery";
                    File.WriteAllText(temporary, Wire.Json(metadata));
                    File.Replace(temporary, path, null);
                }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
        }
        /// <summary>
        /// Checks a saved replay before use: bounded metadata, a bare ".infr" name beside the
        /// metadata, a matching game id and build among the variants, whole-file SHA-256, header
        /// ranges, exact length and the starting-state digest. Failed checks throw IOException; on
        /// success the metadata is returned with "full_path" added.
        /// </summary>
        public static Dictionary<string, object> Validate(string metadataPath, Dictionary<string, object>[] variants)
        {
            if (new FileInfo(metadataPath).Length > 16 * 1024)
                throw new IOException("Replay metadata is too large.");
            var metadata = Wire.Parse(File.ReadAllText(metadataPath));
            string file = Wire.S(metadata, "file");
            // Rejecting names with directory parts keeps the replay path inside the metadata's own
            // directory.
            if (file != Path.GetFileName(file) || !file.EndsWith(".infr", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid replay filename.");
            var variant = variants.FirstOrDefault(v => Wire.S(v, "id") == Wire.S(metadata, "game") &&
                Wire.S(v, "build") == Wire.S(metadata, "build"));
            if (variant == null) throw new IOException(
                "This replay needs its original game build. Open it using the matching Infinite release.");
            string full = Path.Combine(Path.GetDirectoryName(metadataPath), file);
            if (FileHash(full) != Wire.S(metadata, "sha256"))
                throw new IOException("This replay is damaged or incomplete.");
            using (var input = File.OpenRead(full))
            using (var reader = new BinaryReader(input))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "INFRPL1\0")
                    throw new IOException("Unknown replay format.");
                int stateLength = reader.ReadInt32(), inputSize = reader.ReadInt32(), frames = reader.ReadInt32();
                // The length must equal header plus state plus frames times input size exactly, so
                // the stored count and the data agree.
                if (stateLength < 24 || stateLength > 16 * 1024 * 1024 || inputSize < 1 || inputSize > 128 ||
                    frames < 1 || frames > 10000000 || input.Length != 20L + stateLength + (long)inputSize * frames)
                    throw new IOException("Invalid replay length.");
                if (Hash(reader.ReadBytes(stateLength)) != Wire.S(metadata, "state_sha256"))
                    throw new IOException("Invalid replay starting state.");
            }
            metadata["full_path"] = full;
            return metadata;
        }
    }
}
