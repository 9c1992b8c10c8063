/*
 * Starts the built TesterMonitor.dll through dotnet in a fresh temporary folder and captures its
 * output and exit code. Fixed options put its console log, resume file and launch script in that
 * folder. The static Stubs path is found once by walking up from the test binaries and is put
 * first on PATH. A test creates a run, may seed files in Dir, calls Start, then reads Output,
 * ExitCode and files. Dispose deletes the folder with all it holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TesterMonitor.Tests
{
    /// <summary>
    /// Runs the built TesterMonitor as a process, with stubs/ on PATH and its files in a temporary
    /// folder that is also the tools root. A test's own launch script runs in that folder.
    /// </summary>
    public sealed class MonitorRun : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public static readonly string StandInGame = Path.Combine(Stubs, "everything1.bat");
        public readonly string Dir = Directory.CreateTempSubdirectory("testermonitor").FullName;
        public string Output;
        public int ExitCode;

        public string ConsoleLog { get { return Path.Combine(Dir, "console.log"); } }
        public string ResponseFile { get { return Path.Combine(Dir, "skip.rsp"); } }

        /// <summary>
        /// script is the launch script's text, or null for the stand-in game with that many samples.
        /// </summary>
        public MonitorRun Start(string script, int samples, params string[] args)
        {
            string launchScript = StandInGame;
            if (script != null)
            {
                launchScript = Path.Combine(Dir, "launch.bat");
                // The script first changes into Dir, so the relative names tests use (console.log,
                // skip.rsp, starts.txt) refer to this run's folder; the single quotes keep a path
                // with spaces as one word.
                File.WriteAllText(launchScript, "cd '" + Dir + "'\n" + script);
            }
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TesterMonitor.dll"));
            // These options come first and the test's own arguments follow them.
            foreach (string arg in new[] { "--log_poll", "200", "--console_log=" + ConsoleLog, "--skip_filename=" + ResponseFile, "--launch_script=" + launchScript })
            {
                info.ArgumentList.Add(arg);
            }
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Stubs goes ahead of the existing PATH so that its programs are found before the
            // system's.
            info.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // With RS_TOOLSROOT set to Dir, files kept under the tools root, such as
            // logs/TesterMonitor.ulog, also land in the run folder.
            info.Environment["RS_TOOLSROOT"] = Dir;
            info.Environment["GAME_CONSOLE_LOG"] = ConsoleLog;
            info.Environment["GAME_RESPONSE_FILE"] = ResponseFile;
            // The sample count reaches the launched process only through GAME_SAMPLES; Start does
            // nothing else with it.
            info.Environment["GAME_SAMPLES"] = samples.ToString();

            using (Process process = Process.Start(info))
            {
                // Both pipes are read asynchronously from the start, so a full stdout or stderr
                // buffer cannot block the child while the test waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                // 120000 ms is two minutes; a process still running then is killed with its whole
                // tree, which also lets the two reads finish.
                bool exited = process.WaitForExit(120000);
                if (!exited)
                {
                    process.Kill(true);
                }
                // stdout comes wholly before stderr here, not interleaved, so tests check only
                // that text is present.
                Output = output.Result + errors.Result;
                Assert.True(exited, "TesterMonitor did not end:\n" + Output);
                ExitCode = process.ExitCode;
            }
            return this;
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static string FindStubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs to the first ancestor of the test binaries' folder that holds stubs/cmd.exe.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "cmd.exe")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
