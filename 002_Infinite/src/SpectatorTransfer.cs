/*
 * Streams a replay file between disk and the server's stream/{room} endpoint on a background task.
 * It either uploads a file that a ReplayCapture is still writing, or downloads one for a
 * spectator. The constructor picks the direction and starts the loop at once. StopAsync,
 * CompleteAsync and ReauthorizeAsync steer the loop only through shared volatile flags and the
 * swappable api field, which the loop reads at the start of each request. Each pass moves at most
 * 64 KiB and sends the byte offset reached so far, and the server's reported length sets the next
 * offset and tells a download when it is done. Callers poll Ready, Reconnecting, Completed, Ended
 * and Error to follow progress.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net;

namespace Infinite
{
    public sealed class SpectatorTransfer
    {
        /// <summary>
        /// Replaced by ReauthorizeAsync while the loop is running, hence volatile.
        /// </summary>
        private volatile Api api;
        private readonly string room;
        /// <summary>
        /// True only for the capture constructor; it selects POST uploads instead of GET downloads
        /// throughout Run.
        /// </summary>
        private readonly bool upload;
        private readonly bool resumeDownload;
        private readonly ReplayCapture capture;
        private readonly Task worker;
        /// <summary>
        /// stopping makes the loop exit before its next request; finishing asks an upload to send
        /// its last chunk with the end marker.
        /// </summary>
        private volatile bool stopping;
        private volatile bool finishing;
        /// <summary>
        /// Set once at least 180 stride-sized records after the starting state are on disk.
        /// </summary>
        public volatile bool Ready;
        /// <summary>
        /// Set whenever Run exits, including after success, so a completed transfer has both
        /// Completed and Ended set.
        /// </summary>
        public volatile bool Ended;
        /// <summary>
        /// True while a download is inside its 45-second retry window after transient failures.
        /// </summary>
        public volatile bool Reconnecting;
        public volatile bool Completed;
        /// <summary>
        /// Holds the message of the exception that ended Run or a failed reauthorization; it stays
        /// null when the server ends the stream with a status that ends it directly.
        /// </summary>
        public string Error { get; private set; }
        public readonly string Path;
        public SpectatorTransfer(Api connection, string session, ReplayCapture source)
        {
            api = connection;
            room = session;
            capture = source;
            upload = true;
            // Uploads read the capture's partial file while the capture is still writing it.
            Path = source.Partial;
            // The loop starts right away, so every field it reads is assigned before this line.
            worker = Task.Run(Run);
        }
        public SpectatorTransfer(Api connection, string session, string path, bool resumeExisting = false)
        {
            api = connection;
            room = session;
            Path = path;
            // Without resumeExisting the download creates a new file, and the transfer fails if
            // that file already exists.
            resumeDownload = resumeExisting;
            worker = Task.Run(Run);
        }
        /// <summary>
        /// Only sets the flag; a request already in flight finishes or hits its 6-second timeout
        /// before the loop sees it. The returned task does not fault, because Run records
        /// exceptions in Error.
        /// </summary>
        public Task StopAsync()
        {
            stopping = true;
            return worker;
        }
        /// <summary>
        /// Authorizes a download on a new connection by calling watch for the same room, and only
        /// on success makes later requests use that connection. On failure it records the message,
        /// stops the loop and rethrows the original exception with its stack trace.
        /// </summary>
        public async Task<Dictionary<string, object>> ReauthorizeAsync(Api connection)
        {
            if (upload || Ended || stopping)
                throw new InvalidOperationException("This spectator stream has ended.");
            try
            {
                Dictionary<string, object> result = await Task.Run(() => connection.Call("watch", new Dictionary<string, object>
                {
                    { "room", room }
                })).ConfigureAwait(false);
                api = connection;
                return result;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                ExceptionDispatchInfo failure = ExceptionDispatchInfo.Capture(ex);
                await StopAsync().ConfigureAwait(false);
                failure.Throw();
                return null;
            }
        }
        /// <summary>
        /// For an upload, lets the loop send the rest of the file and the end marker for up to 6
        /// seconds, then forces a stop. Downloads are simply stopped.
        /// </summary>
        public async Task CompleteAsync()
        {
            if (!upload)
            {
                await StopAsync().ConfigureAwait(false);
                return;
            }
            finishing = true;
            Task completed = await Task.WhenAny(worker, Task.Delay(6000)).ConfigureAwait(false);
            // On timeout, the loop is stopped after its current request instead of waiting for the
            // upload to drain.
            if (!ReferenceEquals(completed, worker)) stopping = true;
            await worker.ConfigureAwait(false);
        }
        private void Run()
        {
            FileStream file = null;
            try
            {
                // For uploads this is the byte offset the server has confirmed; for downloads it
                // is the bytes written to disk. Either way it is sent as X-Infinite-Offset.
                long uploaded = 0;
                int failures = 0, stateSize = 0, stride = 0;
                // An upload starts with a resync, so its first request learns how much the server
                // already holds.
                bool resync = upload;
                Stopwatch reconnect = null;
                if (upload)
                {
                    while (!stopping && !capture.Initialized && capture.Error == null) Thread.Sleep(100);
                    // Stopping while the capture is still starting ends the loop without opening
                    // the file.
                    if (stopping) return;
                    if (capture.Error != null) throw new IOException(capture.Error);
                    // Shared write and delete access let the capture keep appending to the file
                    // while it is read here.
                    file = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                }
                else
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    file = new FileStream(Path, resumeDownload ? FileMode.Open : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                    if (resumeDownload)
                    {
                        byte[] prefix = new byte[20];
                        // The header has 20 bytes: the "INFRPL1\0" magic, then int32 state size at 8,
                        // stride at 12 and the frame count at 16.
                        if (file.Read(prefix, 0, 20) != 20 || Encoding.ASCII.GetString(prefix, 0, 8) != "INFRPL1\0") throw new IOException("Invalid spectator continuation.");
                        stateSize = BitConverter.ToInt32(prefix, 8);
                        stride = BitConverter.ToInt32(prefix, 12);
                        // Resuming continues from the end of the existing file.
                        uploaded = file.Length;
                        // The data after the header and the starting state must be whole
                        // stride-sized records, and the file must stay within 32 MiB.
                        if (stateSize < 24 || stateSize > 16777216 || stride < 1 || stride > 128 || uploaded < 20 + stateSize || uploaded > 33554432 || (uploaded - 20 - stateSize) % stride != 0)
                            throw new IOException("Incomplete spectator continuation.");
                        // Rewrites the frame-count field to 10000000, the largest count an ending
                        // accepts, until the ending writes the real count.
                        file.Position = 16;
                        byte[] markerFrames = BitConverter.GetBytes(10000000);
                        file.Write(markerFrames, 0, 4);
                        file.Flush();
                        file.Position = uploaded;
                        // Ready needs 180 records, e.g. state 24 and stride 4 give 20 + 24 + 720
                        // = 764 bytes.
                        Ready = uploaded >= 20 + stateSize + 180L * stride;
                    }
                }
                while (!stopping)
                {
                    try
                    {
                        byte[] body = new byte[0];
                        long remaining = 0;
                        bool complete = false;
                        if (upload)
                        {
                            if (capture.Error != null) throw new IOException(capture.Error);
                            // A resync posts an empty body at offset 0 and takes the server's
                            // acknowledged length as the new offset. It runs at the start and
                            // after a 409.
                            if (resync)
                            {
                                uploaded = 0;
                                file.Position = 0;
                                remaining = file.Length;
                            }
                            else
                            {
                                remaining = file.Length - uploaded;
                                // Each request sends at most 64 KiB. For example, 150000 bytes
                                // left gives a 65536-byte chunk, and a file that has not grown
                                // gives an empty chunk.
                                int size = (int)Math.Min(65536, Math.Max(0, remaining));
                                body = new byte[size];
                                int read = file.Read(body, 0, size);
                                // A short read means the file ended before its reported length.
                                if (read != size) throw new IOException("Replay stream is incomplete.");
                            }
                            // The first chunk sent carries the same 10000000 frame count; only the
                            // outgoing copy changes, not the file.
                            if (uploaded == 0 && body.Length >= 20) Array.Copy(BitConverter.GetBytes(10000000), 0, body, 16, 4);
                            // The end marker goes only on a chunk that reaches the current end of
                            // file after finishing was requested, and never on a resync.
                            complete = finishing && !resync && uploaded + body.Length == file.Length;
                        }
                        // Copied once so that a concurrent ReauthorizeAsync can't mix the base
                        // address, ID and token of two connections within one request.
                        Api request = api;
                        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(request.Base, "stream/" + room));
                        http.Proxy = null;
                        http.AllowAutoRedirect = false;
                        // These timeouts bound how long StopAsync can wait on a stalled request.
                        http.Timeout = 6000;
                        http.ReadWriteTimeout = 6000;
                        http.Method = upload ? "POST" : "GET";
                        http.Headers["X-Infinite-Id"] = request.ID;
                        http.Headers["Authorization"] = "Bearer " + request.Token;
                        http.Headers["X-Infinite-Offset"] = uploaded.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (upload)
                        {
                            if (complete) http.Headers["X-Infinite-End"] = "1";
                            http.ContentType = "application/octet-stream";
                            http.ContentLength = body.Length;
                            using (Stream stream = http.GetRequestStream())
                                stream.Write(body, 0, body.Length);
                        }
                        using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                        {
                            // Any success status other than 200 ends the transfer through the
                            // outer catch.
                            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Spectator stream unavailable.");
                            if (upload)
                            {
                                long accepted;
                                // The acknowledged length must cover this chunk, must not exceed
                                // the local file and must stay within 32 MiB. It may be larger
                                // than what this request sent, as after a resync.
                                if (!long.TryParse(response.Headers["X-Infinite-Length"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out accepted) ||
                                    accepted < uploaded + body.Length || accepted > file.Length || accepted > 33554432)
                                    throw new IOException("Invalid spectator upload acknowledgement.");
                                uploaded = accepted;
                                // Reading resumes at the acknowledged offset, which may differ
                                // from where this chunk ended.
                                file.Position = uploaded;
                                resync = false;
                                remaining = file.Length - uploaded;
                                // Only the final chunk, marked with X-Infinite-End, ends the
                                // upload successfully.
                                if (complete)
                                {
                                    Completed = true;
                                    return;
                                }
                            }
                            else
                            using (Stream stream = response.GetResponseStream())
                            {
                                byte[] buffer = new byte[65536];
                                int read, received = 0;
                                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    received += read;
                                    // One response may carry at most 64 KiB, and the whole file at
                                    // most 32 MiB; anything more aborts the transfer.
                                    if (received > 65536 || uploaded + read > 33554432) throw new IOException("Spectator stream exceeded its size limit.");
                                    file.Write(buffer, 0, read);
                                    uploaded += read;
                                }
                                file.Flush();
                                // Bytes the server still holds beyond what has been written here.
                                remaining = Convert.ToInt64(response.Headers["X-Infinite-Length"]) - uploaded;
                                // Once the 20 header bytes are on disk, a separate read-only
                                // stream checks the header and records the state size and stride
                                // for the ending check. This repeats on each pass until Ready is
                                // set.
                                if (!Ready && uploaded >= 20)
                                {
                                    using (FileStream probe = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    using (BinaryReader reader = new BinaryReader(probe))
                                    {
                                        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "INFRPL1\0") throw new IOException("Invalid spectator stream.");
                                        int headerStateSize = reader.ReadInt32(), headerStride = reader.ReadInt32();
                                        if (headerStateSize < 24 || headerStateSize > 16777216 || headerStride < 1 || headerStride > 128) throw new IOException("Invalid spectator initialization.");
                                        stateSize = headerStateSize;
                                        stride = headerStride;
                                        Ready = uploaded >= 20L + headerStateSize + 180L * headerStride;
                                    }
                                }
                                // The stream ends only when the server marks the end and no bytes
                                // remain to fetch.
                                if (response.Headers["X-Infinite-End"] == "1" && remaining <= 0)
                                {
                                    int count;
                                    if (!int.TryParse(response.Headers["X-Infinite-Frames"], out count) || count < 1 || count > 10000000 || stride < 1) throw new IOException("Invalid spectator ending.");
                                    long expected = 20L + stateSize + (long)count * stride;
                                    // At most one partial record may trail the data, and SetLength
                                    // drops it. For example, state 24, stride 4 and count 100
                                    // give 444 bytes, so 444 to 447 are accepted.
                                    if (uploaded < expected || uploaded - expected >= stride) throw new IOException("Incomplete spectator ending.");
                                    // Truncating drops a trailing partial record, and the real
                                    // count then replaces the header's frame count.
                                    file.SetLength(expected);
                                    file.Position = 16;
                                    byte[] frameCount = BitConverter.GetBytes(count);
                                    file.Write(frameCount, 0, 4);
                                    file.Flush();
                                    Reconnecting = false;
                                    Completed = true;
                                    return;
                                }
                            }
                        }
                        // A successful pass clears all retry state.
                        failures = 0;
                        reconnect = null;
                        Reconnecting = false;
                        // Sleeps only when at most one chunk is left; with more pending, the next
                        // request follows at once to catch up.
                        if (remaining <= 65536) Thread.Sleep(upload ? 1000 : 250);
                    }
                    catch (WebException ex)
                    {
                        HttpWebResponse response = ex.Response as HttpWebResponse;
                        // Status 0 means no HTTP response arrived, such as after a timeout or a
                        // connection failure.
                        int status = (int)(response == null ? 0 : response.StatusCode);
                        if (response != null) response.Dispose();
                        // These statuses end the stream without setting Error. 401 ends only an
                        // upload, while a download retries it and can be reauthorized.
                        if ((upload && status == 401) || status == 403 || status == 410)
                        {
                            Ended = true;
                            return;
                        }
                        if (upload)
                        {
                            if (status == 409) resync = true;
                            // Rewinds to the confirmed offset because the failed request may
                            // already have read its chunk from the file.
                            file.Position = uploaded;
                        }
                        // Downloads retry these statuses until 45 seconds after the first failure
                        // in a row. For example, a download that first failed at 0 s still retries
                        // at 44 s but fails at 45 s.
                        if (!upload && (status == 0 || status == 401 || status == 408 || status == 409 || status == 429 || status >= 500))
                        {
                            if (reconnect == null) reconnect = Stopwatch.StartNew();
                            Reconnecting = true;
                            if (reconnect.Elapsed.TotalSeconds >= 45) throw new IOException("The spectator stream did not recover within 45 seconds.");
                        }
                        else if (++failures >= 3) throw new IOException("The spectator connection ended.");
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the capture, the file, validation or exhausted retries all end up
                // here.
                Error = ex.Message;
                Ended = true;
            }
            finally
            {
                if (file != null) file.Dispose();
                // Set on every exit, so Ended tells callers that Run has finished.
                Ended = true;
            }
        }
    }
}
