/*
 * Builds the recorded-trials modal, runs the lobby's startup preparation, and supplies small
 * one-line helpers that pick fields out of lobby and peer dictionaries. Prepare reads lobby.json,
 * the profile, the manifest and a server file. It then runs Setup off the UI thread, may reopen
 * itself through a ROM source dialog, and finally signs in, asks for a name, saves and connects.
 * The preparing and closing fields guard it against re-entry and teardown. ShowRecordedTrials
 * scans the recordings folder for .ggpr takes, builds a display line for each, and ties list
 * selection to the upload state checks and the submit and refresh handlers.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        void ShowRecordedTrials()
        {
            // The folder is created up front so that Directory.GetFiles inside fill finds it even
            // on a first run.
            string directory = TrialRecordings();
            Directory.CreateDirectory(directory);
            var panel = new Panel { Size = new Size(600, 400), BackColor = Theme.Card };
            var heading = new Label { Text = "Your recorded trials", ForeColor = Theme.Ink,
                Font = Theme.UI(18f, FontStyle.Bold), Bounds = new Rectangle(20, 16, 560, 30) };
            var list = new ListBox { Bounds = new Rectangle(20, 56, 560, 220), BackColor = Theme.Main,
                ForeColor = Theme.Ink, Font = Theme.UI(12f, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle, FormattingEnabled = true };
            var detail = new Label { Bounds = new Rectangle(20, 282, 560, 50), ForeColor = Theme.Ink2,
                Font = Theme.UI(12f, FontStyle.Regular) };
            var send = new FlatButton("Submit for review", ButtonKind.Outline) { Bounds = new Rectangle(20, 344, 170, 34) };
            var refresh = new FlatButton("Refresh status", ButtonKind.Outline) { Bounds = new Rectangle(202, 344, 150, 34) };
            var close = new FlatButton("Close", ButtonKind.Outline) { Bounds = new Rectangle(460, 344, 120, 34) };
            // The list holds take names, as PickTrial fills it, and shows each by its text.
            TrialView = list; Detail = detail; SubmitTrial = send; RefreshTrials = refresh;
            // Maps each take name to the line shown for it; the Format handler below swaps that
            // line in, and an item with no entry shows its raw name.
            var texts = new Dictionary<string, string>();
            // Format only fires because FormattingEnabled is set on the list.
            list.Format += (s, e) => { string text; if (texts.TryGetValue((string)e.ListItem, out text)) e.Value = text; };
            // Rebuilds the list from disk, one item per .ggpr file, and resets the buttons and
            // detail line; it runs once, just before the modal opens.
            Action fill = () =>
            {
                try
                {
                    list.Items.Clear();
                    foreach (var name in Directory.GetFiles(directory, "*.ggpr"))
                    {
                        string take = Path.GetFileNameWithoutExtension(name);
                        try
                        {
                            // Only the metadata block is read, to label the take; any failure here
                            // leaves the file listed as unreadable instead of aborting the scan.
                            var meta = ReplayFormat.ReadMeta(File.ReadAllBytes(name));
                            // Known game ids are shown by their shared display name, and unknown
                            // ids are shown as stored.
                            string game = Wire.SharedGames.ContainsKey(Wire.S(meta, "game"))
                                ? Wire.SharedGames[Wire.S(meta, "game")] : Wire.S(meta, "game");
                            // Tagged as the current room only when both the game and the room
                            // number match the room now open, for example game equal and room 3
                            // against room 3.
                            string currentRoom = game == CaptureGame(Wire.S(room, "game")) && Wire.I(meta, "room") == Wire.I(room, "room")
                                ? "  (current room)" : "";
                            texts[take] = File.GetCreationTime(name).ToString("yyyy-MM-dd HH:mm")
                                + "   ·   " + game + "   ·   room " + Wire.I(meta, "room") + currentRoom;
                        }
                        catch
                        {
                            // An unreadable take still gets a list item, so it stays visible and
                            // selectable.
                            texts[take] = Path.GetFileName(name) + "   (unreadable)";
                        }
                        list.Items.Add(take);
                    }
                    detail.Text = list.Items.Count == 0 ? "No trial recordings yet." : "";
                    // Submit stays off until a take is selected and passes the checks in the
                    // selection handler.
                    send.Enabled = false;
                    // Refresh is useful online, or offline when a saved upload-status.json exists
                    // to read from.
                    refresh.Enabled = api != null || File.Exists(Path.Combine(
                        TrialRecordings(), "upload-status.json"));
                }
                catch (Exception ex)
                {
                    // The list stays empty, and the detail line says why.
                    send.Enabled = false;
                    detail.Text = ex.Message;
                }
            };
            list.SelectedIndexChanged += (s, e) =>
            {
                // The index is -1 when nothing is selected, as happens after Items.Clear in fill.
                if (list.SelectedIndex < 0)
                {
                    return;
                }
                string name = Path.Combine(directory, (string)list.Items[list.SelectedIndex] + ".ggpr");
                // A non-null reason means this take cannot be submitted, and that reason becomes
                // the detail text.
                string why = TrialUploads.SubmissionBlocker(directory, name);
                // The upload state is only queried when nothing blocks the take, and the
                // claim-file check is passed in as a callback for State to use.
                bool submitting = why == null && TrialUploads.State(directory, name,
                    Trials.StateFileName(name),
                    () => File.Exists(Path.Combine(directory, Trials.UploadClaim(name)))) == "submitting";
                // A take already in the submitting state keeps Submit enabled even without a lobby
                // connection.
                send.Enabled = why == null && (api != null || submitting);
                if (why != null)
                {
                    detail.Text = why;
                }
                else if (submitting)
                {
                    detail.Text = "Extracting, then uploading. Keep this file — it is what the upload sends.";
                }
                else if (api == null)
                {
                    detail.Text = "Offline. Connect to the lobby to submit it for review.";
                }
                else
                {
                    // A failed upload or a rejected review says so, with its reason.
                    ShowTrialDetail(null, null);
                }
            };
            send.Click += QueueSelectedTrial;
            refresh.Click += RefreshTrialStatuses;
            close.Click += (s, e) => CloseModal();
            panel.Controls.AddRange(new Control[] { heading, list, detail, send, refresh, close });
            fill();
            // The panel is sized to match the 600 by 400 dimensions passed here.
            ShowModal(panel, 600, 400, 0.60, true);
        }

        /// <summary>
        /// Async void suits an event handler; the click simply starts a poll.
        /// </summary>
        async void PollClicked(object sender, EventArgs e)
        {
            await Poll();
        }

        async void Launch(object sender, EventArgs e)
        {
            // In demo mode no setup runs; demo data is loaded and, for a smoke run, a scenario is
            // applied and saved.
            if (demo)
            {
                InitDemo();
                if (smoke != null)
                {
                    ApplyScenario(Scenario);
                    // Pending messages are pumped so the scenario's layout is applied before
                    // SaveSmoke runs.
                    Application.DoEvents();
                    SaveSmoke(smoke);
                    // Close is queued with BeginInvoke so it runs after this handler has returned.
                    BeginInvoke(new Action(Close));
                }
                return;
            }
            // An empty source lets Setup use its default ROM location.
            await Prepare("");
        }

        /// <summary>
        /// Runs once per launch or retry. The source argument is a ROM folder chosen by the user,
        /// or empty.
        /// </summary>
        async Task Prepare(string source)
        {
            // Blocks a second overlapping run and any run after the form has begun closing.
            if (preparing || closing)
            {
                return;
            }
            preparing = true;
            localPlay.Enabled = false;
            settings.Enabled = false;
            try
            {
                try
                {
                    // Everything below reads from folder, so a missing folder fails fast with a
                    // readable message.
                    if (!Directory.Exists(folder))
                    {
                        throw new Exception("Keep Infinite.exe beside its Infinite supporting folder. Extract the full ZIP first.");
                    }
                    string lobbyFile = Path.Combine(folder, "config", "lobby.json");
                    // lobby.json is optional; ProfileStore receives whatever config holds, and its
                    // Data then replaces config.
                    if (File.Exists(lobbyFile))
                    {
                        config = Wire.Parse(File.ReadAllText(lobbyFile));
                    }
                    profile = new ProfileStore(profileDirectory, config);
                    config = profile.Data;
                    username = Wire.S(config, "name");
                    region = Wire.S(config, "region");
                    if (region == "")
                    {
                        region = "Unspecified";
                    }
                    if (config.ContainsKey("delay"))
                    {
                        // The saved delay is clamped to 0..8, so 12 becomes 8 and -3 becomes 0.
                        delay = Math.Max(0, Math.Min(8, Convert.ToInt32(config["delay"])));
                    }
                    // Auto delay is on when the key is absent or its value is "true" in any case;
                    // "False" turns it off.
                    autoDelay = !config.ContainsKey("delay_auto")
                        || string.Equals(Wire.S(config, "delay_auto"), "true", StringComparison.OrdinalIgnoreCase);
                    manifest = ReadJson(Path.Combine(folder, "app-manifest.json"));
                    ValidateManifest();
                    LoadPreferences();
                    SyncVariantPicker();

                    // A server-next.json beside the executable takes precedence over the folder's
                    // server.json.
                    string serverFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-next.json");
                    if (!File.Exists(serverFile))
                    {
                        serverFile = Path.Combine(folder, "server.json");
                    }
                    var server = ReadJson(serverFile);
                    url = Wire.S(server, "url");
                    identityScope = Wire.S(server, "identity_scope");
                    // Credentials are stored per identity scope, and the server url serves as the
                    // scope when none is given.
                    if (identityScope == "")
                    {
                        identityScope = url;
                    }
                    clientKey = profile.Credential(identityScope);
                    UseAccountCredential();
                    localHTTP = server.ContainsKey("allow_loopback_http") && Convert.ToBoolean(server["allow_loopback_http"]);
                    testMode = launchOverride != null;
                    status.Text = "Preparing your games...";

                    Dictionary<string, object> setup;
                    if (launchOverride != null)
                    {
                        // With a launch override, Setup is skipped and a canned ready result with
                        // no preferences is used.
                        setup = D("status", "ready", "preferences", new object[0]);
                    }
                    else
                    {
                        // Setup runs on a worker thread; the await resumes on the UI context, so
                        // the control updates below stay on the UI thread.
                        setup = await Task.Run(() => Setup("Prepare", source, false));
                    }
                    // The form may have started closing while Setup ran.
                    if (closing)
                    {
                        return;
                    }

                    // With a portable setup present, a setup error that mentions ROM is turned
                    // into a needs_source result, so the user is offered the ROM picker instead of
                    // a bare failure.
                    if (Wire.S(setup, "status") == "error" && UpdateFlow.PortableSetup(folder) != ""
                        && Wire.S(setup, "message").IndexOf("ROM", StringComparison.Ordinal) >= 0)
                    {
                        setup = D(
                            "status", "needs_source", "message", "", "folder", source,
                            "problem", Wire.S(setup, "message")
                        );
                    }
                    if (Wire.S(setup, "status") == "needs_source")
                    {
                        // A null choice means the user cancelled the dialog.
                        string chosen = RomSourceDialog(Wire.S(setup, "folder"), Wire.S(setup, "problem"));
                        if (chosen != null)
                        {
                            // The flag is cleared first; otherwise the guard at the top would make
                            // the nested call return at once. The nested call's finally then
                            // restores the buttons.
                            preparing = false;
                            await Prepare(chosen);
                            return;
                        }
                        status.Text = "Choose your 3rd Strike ROMs to finish setup. Press Retry setup.";
                        reconnect.Text = "Retry setup";
                        if (errorBar != null)
                        {
                            reconnect.Visible = true;
                            errorBar.Show("Setup needs your 3rd Strike ROMs", "");
                        }
                        return;
                    }
                    // Any other non-ready status becomes an exception and reaches Failure below.
                    if (Wire.S(setup, "status") != "ready")
                    {
                        throw new Exception(Wire.S(setup, "message"));
                    }

                    // The optional game set is rebuilt from each setup result, so games missing
                    // from the new result are dropped.
                    optionalGames.Clear();
                    foreach (string game in Strings(setup.ContainsKey("optional_games") ? setup["optional_games"] : null))
                    {
                        optionalGames.Add(game);
                    }
                    // Preferences and the variant picker are loaded again, now that setup has
                    // reported ready.
                    LoadPreferences();
                    SyncVariantPicker();
                    // From here on, local play is enabled by the finally block even if sign-in or
                    // connection fails.
                    prepared = true;
                    Log("setup", D("status", "ready", "build", ActiveBuild(), "preferences", setup["preferences"]));
                    // The lobby route is resolved before any sign-in attempt.
                    await ResolveLobbyRoute();

                    // Test mode and an existing account credential both skip sign-in; a failed or
                    // declined sign-in stops here, offline.
                    if (!testMode && !HasAccountCredential() && !await SignInAccount())
                    {
                        status.Text = "Offline. Log in to enter the lobby.";
                        return;
                    }
                    // A display name is required before connecting; declining the dialog stops
                    // here.
                    if (username == "" && !NameDialog())
                    {
                        status.Text = "Set a display name in Settings to enter the lobby.";
                        return;
                    }
                    Save();
                    await Connect();
                }
                catch (Exception error)
                {
                    // Any failure above, including a missing folder or a setup error, ends here
                    // with the retry label set.
                    Failure(error.Message);
                    reconnect.Text = "Retry setup";
                }
            }
            finally
            {
                // Reached on every path once preparing was set, including the early returns and
                // the nested retry.
                preparing = false;
                settings.Enabled = true;
                localPlay.Enabled = prepared;
                SyncVariantPicker();
            }
        }

        /// <summary>
        /// The lobby host's DNS addresses. Ipv4 picks among these, and Unicast among the local
        /// unicast entries, by the same InterNetwork check.
        /// </summary>
        IPAddress[] HostAddresses()
        {
            return Dns.GetHostAddresses(api.Base.Host);
        }
        static bool Ipv4(IPAddress x)
        {
            return x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }
        static bool NetworkUp(System.Net.NetworkInformation.NetworkInterface x)
        {
            return x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;
        }
        static IEnumerable<System.Net.NetworkInformation.UnicastIPAddressInformation> Addresses(System.Net.NetworkInformation.NetworkInterface x)
        {
            return x.GetIPProperties().UnicastAddresses;
        }
        static bool Unicast(System.Net.NetworkInformation.UnicastIPAddressInformation x)
        {
            return x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }
        void EnsureOriginalTrialsStates()
        {
            OriginalTrialsStates.Ensure(folder);
        }
        /// <summary>
        /// A peer qualifies only with a non-empty id, no blocked flag, a status of Available,
        /// Looking or Away, and at least one shared game; a status of "Busy" fails.
        /// </summary>
        bool Eligible(Dictionary<string, object> p)
        {
            return p != null && Wire.S(p, "id") != "" && !Flag(p, "blocked")
                && new[] { "Available", "Looking", "Away" }.Contains(Wire.S(p, "status"))
                && SharedGames(p).Length > 0;
        }

        static string Identity(Dictionary<string, object> p)
        {
            return Wire.S(p, "id");
        }
        void RecoverInterruptedCaptures()
        {
            ReplayCapture.RecoverInterrupted(ReplayDirectory);
        }
        static string Itself(string p)
        {
            return p;
        }
        static string PlayerOf(Dictionary<string, object> p)
        {
            return Wire.S(p, "player");
        }
        static string AsIs(string x)
        {
            return x;
        }
        static string DemoGameID(string g)
        {
            // Any name other than the two listed maps to "3v3".
            return g == "Super SF3" ? "super_sf3" : g == "3rd Strike" ? "thirdstrike" : "3v3";
        }
        static string DemoFile(string g)
        {
            return g;
        }
        static object DemoBuild(string g)
        {
            // For example "thirdstrike" gives "preview-3s", and any unlisted id gives
            // "preview-3v3".
            return "preview-" + (g == "super_sf3" ? "ssf3" : g == "thirdstrike" ? "3s" : "3v3");
        }
        double DemoPing(string id)
        {
            // A ping of -1 marks a peer with no demo ping.
            return demoPings.ContainsKey(id) ? demoPings[id] : -1.0;
        }
        double DemoPingAge(string id)
        {
            // Demo peers with a known non-negative ping report a fixed ping age of 4 seconds. All
            // others report -1.
            return demoPings.ContainsKey(id) && demoPings[id] >= 0 ? 4 : -1;
        }
        static string RoomOf(Dictionary<string, object> m)
        {
            return Wire.S(m, "room");
        }
        static UpdateResult CheckForUpdate()
        {
            return Updater.Check(AppDomain.CurrentDomain.BaseDirectory, UpdateFlow.Source());
        }
        void UpdateClicked(object sender, EventArgs e)
        {
            RestartForUpdate();
        }
        bool MatchingThrottleExpired(string id)
        {
            // True only when more than 30 seconds have passed since the recorded send time: 31
            // seconds gives true, exactly 30 gives false.
            return (DateTime.UtcNow - rankPingSent[id]) > TimeSpan.FromSeconds(30);
        }
        static bool Profile(Dictionary<string, object> p)
        {
            // Tests for a non-empty profile_id; the overload below returns a group's key instead.
            return Wire.S(p, "profile_id") != "";
        }
        static string ProfileKey(Dictionary<string, object> p)
        {
            return Wire.S(p, "profile_id");
        }
        static string Profile(System.Linq.IGrouping<string, Dictionary<string, object>> g)
        {
            return g.Key;
        }
        static string Avatar(System.Linq.IGrouping<string, Dictionary<string, object>> g)
        {
            // A group's avatar is taken from its first member only.
            return Wire.S(g.First(), "avatar");
        }

        void StopAvatarFetching(object sender, EventArgs e)
        {
            // The signature fits an event handler, so this can be wired to a closing event to
            // dispose the avatar client.
            avatarClient.Dispose();
        }
        static string AvatarKey(Dictionary<string, object> p)
        {
            return Wire.S(p, "avatar");
        }
        static string AvatarKey(FeedItem i)
        {
            return i.Avatar;
        }
    }
}
