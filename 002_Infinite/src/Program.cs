using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Infinite
{
    static class Program
    {
        /// <summary>
        /// --payload &lt;dir&gt; runs a package folder; --demo runs the built-in demo lobby (no
        /// folder); --smoke &lt;png&gt; saves a screenshot of the scenario (--scenario &lt;name&gt;,
        /// default "Lobby") and exits, or without --demo and --payload renders the update window
        /// instead. --after-update &lt;pid&gt; waits for the instance that restarted this one.
        /// --headless runs the update check without a window (nor a display) and exits with its code.
        /// Without --payload the package folder is the installed Infinite folder beside the exe.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Contains("--headless")) Environment.Exit(UpdateFlow.Headless());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateFlow.WaitForPrevious(args);
            string smoke = Value(args, "--smoke");
            bool demo = args.Contains("--demo");
            if (smoke != null && !demo && !args.Contains("--payload")) { UpdateWindow.Smoke(smoke); return; }
            if (UpdateFlow.Applies(args) && UpdateFlow.AtStartup(args)) return;
            string payload = demo ? null : Value(args, "--payload") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite");
            // Closing the main form disposes it.
            var form = new LobbyForm(payload, smoke);
            form.Scenario = Value(args, "--scenario") ?? form.Scenario;
            Application.Run(form);
        }

        // The argument after flag, or null when the flag or its value is missing.
        static string Value(string[] args, string flag)
        {
            int index = Array.IndexOf(args, flag);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
