/*
 * Decides whether the startup update runs and drives it. Source reads INFINITE_UPDATE_URL: "off"
 * disables updates, a value Updater.Loopback accepts is used as given, and anything else maps to
 * Updater.ProductionUrl. AtStartup runs Updater.Run inside an UpdateWindow. After an update it
 * starts a new copy with "--after-update" and this process id, and the new copy hands that pair to
 * WaitForPrevious. Headless runs the same update with no UI and turns its status into an exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Infinite {
      internal static class UpdateFlow {
            public static string Source() {
                  var mode = Environment.GetEnvironmentVariable("INFINITE_UPDATE_URL") ?? "";
                  // "off" in any case yields an empty source, which makes Applies return false.
                  if (mode.Equals("off", StringComparison.OrdinalIgnoreCase)) return "";
                  var local = mode != "" && Updater.Loopback(mode);
                  // An unset or empty variable, or one Loopback rejects, falls back to the
                  // production URL.
                  return !local ? Updater.ProductionUrl : mode;
            }

            // A developer payload may use the update path without becoming an install.
            public static bool Applies(string[] args) {
                  // All conditions must hold; for example, an installed copy started with "--demo"
                  // skips the update.
                  return Source() != "" && Installed() && !args.Contains("--payload") &&
                        !args.Contains("--demo") && !args.Contains("--smoke");
            }

            static bool Installed() {
                  var root = Path.Combine(Root(), "Infinite");
                  // Either marker file in the "Infinite" folder beside the executable counts as an
                  // install.
                  return File.Exists(Path.Combine(root, "update-state.json")) ||
                        File.Exists(Path.Combine(root, "app-manifest.json"));
            }

            static string Root() { return AppDomain.CurrentDomain.BaseDirectory; }

            public static bool PortablePayload(string payload) {
                  var expected = Environment.GetEnvironmentVariable("INFINITE_PAYLOAD") ?? "";
                  // Both INFINITE_PAYLOAD and INFINITE_HOST_HOME must be non-empty.
                  if (expected == "" || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INFINITE_HOST_HOME"))) return false;
                  try {
                        // Full paths are compared case-insensitively after trimming trailing
                        // separators, so "C:\p\" matches "c:\P". Any path exception counts as no
                        // match.
                        var a = Path.GetFullPath(expected).TrimEnd('\\', '/');
                        var b = Path.GetFullPath(payload).TrimEnd('\\', '/');
                        return a.Equals(b, StringComparison.OrdinalIgnoreCase);
                  } catch { return false; }
            }

            public static string PortableSetup(string payload) {
                  var helper = Path.Combine(payload, "portable", "SetupCompat.exe");
                  // An empty string means there is no helper to run.
                  return PortablePayload(payload) && File.Exists(helper) ? helper : "";
            }

            /// <summary>
            /// The repair flag is set only when the "Infinite" folder beside the executable is the
            /// expected portable payload.
            /// </summary>
            static bool RepairAtStartup() { return PortablePayload(Path.Combine(Root(), "Infinite")); }

            /// <summary>
            /// Expects "--after-update &lt;pid&gt;"; a missing or non-numeric id skips the wait. A
            /// process that has already exited throws, which is ignored. The wait gives up after 30
            /// s. It polls HasExited, because under Mono WaitForExit returns at once for a process
            /// that is not this one's child.
            /// </summary>
            public static void WaitForPrevious(string[] args) {
                  var index = Array.IndexOf(args, "--after-update");
                  if (index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out var id)) return;
                  try {
                        var previous = Process.GetProcessById(id);
                        for (var until = DateTime.UtcNow.AddSeconds(30); !previous.HasExited && DateTime.UtcNow < until;) System.Threading.Thread.Sleep(100);
                  } catch { }
            }

            public static void Restart() {
                  // Passes this process id so the new copy waits in WaitForPrevious until this one
                  // exits.
                  Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--after-update " + Process.GetCurrentProcess().Id) {
                        UseShellExecute = false, WorkingDirectory = Root()
                  });
            }

            public static int Headless() {
                  var result = Updater.Run(Root(), Source(), RepairAtStartup(), null, null);
                  // Exit codes: current 0, updated 10, offline 20, any other status 30.
                  return result.Status == "current" ? 0 : result.Status == "updated" ? 10 : result.Status == "offline" ? 20 : 30;
            }

            public static bool AtStartup(string[] args) {
                  // When set, this process is already the restarted copy, so a further "updated"
                  // result does not restart it again.
                  var fresh = args.Contains("--after-update");
                  while (true) {
                        UpdateResult result = null;
                        using (var window = new UpdateWindow()) {
                              window.Work = (progress, announced) => result = Updater.Run(Root(), Source(), RepairAtStartup(), progress, announced);
                              Application.Run(window);
                        }
                        // A null result means Work never assigned one, for example because
                        // Updater.Run threw. UpdateWindow swallows that exception.
                        if (result == null) return true;
                        if (result.Status == "updated") {
                              // The restarted copy carries on without starting yet another
                              // process.
                              if (fresh) return false;
                              Restart(); return true;
                        }
                        // false is returned on the paths where this copy carries on: up to date,
                        // offline, or already restarted.
                        if (result.Status == "current" || result.Status == "offline") return false;
                        var choice = MessageBox.Show("Infinite could not install the latest update.\n\n" + result.Message +
                              "\n\nRetry, or close Infinite. If this keeps happening, download the latest full client.",
                              "Infinite update", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                        // Retry loops round and opens a fresh window for another attempt. Cancel
                        // returns true, as do the restart and null-result paths.
                        if (choice != DialogResult.Retry) return true;
                  }
            }
      }
}
