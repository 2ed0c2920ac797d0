// Runs the host example as a user does: a fresh working folder, commands on standard input,
// the console output back as text.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WhipItUp.Tests
{
    internal sealed class HostRun : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new StringBuilder();

        internal string Folder { get; }
        internal string CfgPath => Path.Combine(Folder, "BepInEx", "config", "com.velvemex.WhipItUp.cfg");

        /// <summary>Starts the host; a cfg text, when given, is written first.</summary>
        internal HostRun(string cfg = null, string bin = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "whipitup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(bin ?? AppContext.BaseDirectory, "Host.dll") + "\"")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            _p = Process.Start(info);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        internal const string Debug = "[DebugLog]\nEnable = true\n";

        /// <summary>One run: the commands, then quit; the whole output.</summary>
        internal static string Run(string cfg, params string[] commands)
        {
            using (var h = new HostRun(cfg)) return h.Send(commands).End();
        }

        internal HostRun Send(params string[] commands)
        {
            foreach (string c in commands) _p.StandardInput.WriteLine(c);
            _p.StandardInput.Flush();
            return this;
        }

        /// <summary>Waits until the output holds the text (or the time is up), and returns the output so far.</summary>
        internal string WaitFor(string text, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !Output.Contains(text)) Thread.Sleep(20);
            return Output;
        }

        internal string Output { get { lock (_out) return _out.ToString(); } }

        internal string End()
        {
            Send("quit");
            _p.StandardInput.Close();
            if (!_p.WaitForExit(120000)) _p.Kill();
            _p.WaitForExit();
            return Output;
        }

        /// <summary>A copy of the host and plug-ins in a folder of its own, whose bundle the caller may change.</summary>
        internal static string CopyOfBin()
        {
            string bin = Path.Combine(Path.GetTempPath(), "whipitup-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
                if (f.EndsWith(".dll") || f.EndsWith(".json") || Path.GetFileName(f) == "whipitup") File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            return bin;
        }

        /// <summary>What the host printed for the n-th command that starts with the text (0 = first).</summary>
        internal static string After(string output, string command, int n = 0)
        {
            int at = -1;
            for (int i = 0; i <= n; i++) at = output.IndexOf("> " + command, at + 1, StringComparison.Ordinal);
            if (at < 0) return "";
            int end = output.IndexOf("\n> ", at + 2, StringComparison.Ordinal);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
        }

        internal static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        public void Dispose()
        {
            if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(); }
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
