/*
 * Checks, through MonitorRun, the runs of the built monitor that finish without a crash. The three
 * runs are the help text, a three-sample capture driven by a script that reacts to the resume
 * file, and verbose echoing after a leftover resume file is removed. Each test checks the exit
 * code and the combined output, and where needed files left in the run's folder, before the folder
 * is deleted.
 */
using System.IO;
using Xunit;

namespace TesterMonitor.Tests
{
    /// <summary>
    /// Runs that end without a crash: help, a complete capture, and verbose output.
    /// </summary>
    public class CaptureTests
    {
        [Fact]
        public void HelpShowsTheBannerAndEveryOptionAndLaunchesNothing()
        {
            // "touch launched" would leave a file named launched in the run folder if the launch
            // script ran, which the last assert rules out.
            using (MonitorRun run = new MonitorRun().Start("touch launched", 3, "--help"))
            {
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("=== TesterMonitor v", run.Output);
                string usage = run.Output.Substring(run.Output.IndexOf("Options:"));
                foreach (string option in new[] { "help", "log", "new_unilog", "nopopups", "verbose", "unilog", "debug", "log_timeout",
                    "log_poll", "max_retry", "console_log", "launch_script", "skip_filename", "log_lines" })
                {
                    // The character after the name must be whitespace or "[", so "--log" cannot be
                    // matched by "--log_timeout" or "--log_poll", where the next character is "_".
                    Assert.Matches("--" + option + @"[\s\[]", usage);
                }
                Assert.Contains("Last n log lines to display upon a crash.", usage);
                Assert.False(File.Exists(Path.Combine(run.Dir, "launched")));
            }
        }

        [Fact]
        public void CompleteCaptureWritesTheResumeFileAfterEachSampleAndDeletesItAtTheLast()
        {
            // Each sample waits until the resume file holds its count before the next is written.
            string script =
                "for n in 1 2 3; do\n" +
                "  echo \"TELEMETRY SAMPLE #$n was captured ok\" >> console.log\n" +
                "  i=0; until grep -qx -- \"-skip_telemetry_samples=$n\" skip.rsp 2>/dev/null || [ $i -ge 100 ]; do sleep 0.1; i=$((i+1)); done\n" +
                "  cat skip.rsp >> resumed.txt\n" +
                "done\n" +
                "echo 'LAST TELEMETRY SAMPLE' >> console.log\n";
            // grep -qx matches only a whole line, and the wait gives up after 100 pauses of 0.1 s
            // (about 10 s), after which cat copies whatever the file holds so the equality below
            // shows the mismatch.
            using (MonitorRun run = new MonitorRun().Start(script, 3))
            {
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("(Total Captured 3)", run.Output);
                Assert.Contains("Summary : 3 samples captured, 0 crashes", run.Output);
                // Lines for 1, 2 and 3 in that order show the file was rewritten with the running
                // count after each sample, not only at the end.
                Assert.Equal("-skip_telemetry_samples=1\n-skip_telemetry_samples=2\n-skip_telemetry_samples=3\n", run.Read("resumed.txt"));
                Assert.False(File.Exists(run.ResponseFile));
                // The universal log lies under logs in the run folder because MonitorRun sets
                // RS_TOOLSROOT to that folder.
                string ulog = run.Read(Path.Combine("logs", "TesterMonitor.ulog"));
                Assert.Contains("The last telemetry sample was detected - the capture is complete", ulog);
                Assert.Contains("Exiting with 0", ulog);
            }
        }

        [Fact]
        public void VerboseEchoesGameLinesAndALeftoverResumeFileIsDeleted()
        {
            using (MonitorRun run = new MonitorRun())
            {
                // The run is created without starting it so that a resume file exists before the
                // monitor is launched.
                File.WriteAllText(run.ResponseFile, "-skip_telemetry_samples=2\n");
                run.Start(null, 2, "--verbose");

                Assert.Equal(1, run.ExitCode);
                Assert.Contains("already exists and has been deleted", run.Output);
                // Echoed lines carry the [message] level tag of console output, and sample #1
                // appearing shows the run did not resume from the leftover count of 2.
                Assert.Contains("[message] TELEMETRY SAMPLE #1 was captured ok", run.Output);
                Assert.Contains("[message] LAST TELEMETRY SAMPLE", run.Output);
            }
        }
    }
}
