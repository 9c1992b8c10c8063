using System.IO;
using Xunit;

namespace TesterMonitor.Tests
{
    /// <summary>
    /// Runs in which the game crashes or hangs and is started again.
    /// </summary>
    public class RecoveryTests
    {
        [Fact]
        public void CrashShowsTheLastLinesWritesTheResumeFileAndRestarts()
        {
            string script =
                "echo \"start $(cat skip.rsp 2>/dev/null)\" >> starts.txt\n" +
                "case $(wc -l < starts.txt) in\n" +
                "  1) printf 'TELEMETRY SAMPLE #1 was captured ok\\nTELEMETRY SAMPLE #2 was captured ok\\nloading level\\nUnhandled exception in render\\n' >> console.log ;;\n" +
                "  2) printf 'TELEMETRY SAMPLE #3 was captured ok\\nUnhandled exception in physics\\n' >> console.log ;;\n" +
                "  *) exec sh '" + MonitorRun.StandInGame + "' ;;\n" +
                "esac\n";
            using (MonitorRun run = new MonitorRun().Start(script, 6, "--log_lines", "2"))
            {
                Assert.Equal(1, run.ExitCode);
                // With --log_lines 2 only the last two lines before the crash appear as warnings;
                // sample #2, third from the end, does not.
                Assert.Contains("[warning] loading level", run.Output);
                Assert.Contains("[warning] Unhandled exception in render", run.Output);
                Assert.DoesNotContain("[warning] TELEMETRY SAMPLE #2 was captured ok", run.Output);
                // The first start sees no resume file, the second resumes after the 2 captured
                // samples, and the third starts at 4.
                Assert.Equal("start \nstart -skip_telemetry_samples=2\nstart -skip_telemetry_samples=4\n", run.Read("starts.txt"));
                Assert.Contains("Summary : 5 samples captured, 2 crashes", run.Output);
                // The console log left at the end holds none of the crash lines of the first two
                // starts.
                Assert.DoesNotContain("exception", File.ReadAllText(run.ConsoleLog));
                Assert.False(File.Exists(run.ResponseFile));
            }
        }

        /// <summary>
        /// The first game dies before it creates the console log; the second hangs after one sample,
        /// with a child process that goes on writing hung.txt until the restart stops it.
        /// </summary>
        [Fact]
        public void SilenceLongerThanTheTimeoutCountsAsACrash()
        {
            string script =
                "echo start >> starts.txt\n" +
                "case $(wc -l < starts.txt) in\n" +
                "  1) exit ;;\n" +
                "  2) echo 'TELEMETRY SAMPLE #1 was captured ok' >> console.log; (for i in $(seq 150); do sleep 0.1; echo $i >> hung.txt; done) & wait ;;\n" +
                "  *) cp hung.txt seen.txt; exec sh '" + MonitorRun.StandInGame + "' ;;\n" +
                "esac\n";
            using (MonitorRun run = new MonitorRun().Start(script, 3, "--log_timeout", "1000"))
            {
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("Crash or Hang Detected", run.Output);
                // Both the early exit and the silent start count as crashes.
                Assert.Contains("Summary : 2 samples captured, 2 crashes", run.Output);
                // Equal files show hung.txt stopped growing once the third start began, so the
                // hung start's child process was ended before the restart.
                Assert.Equal(run.Read("seen.txt"), run.Read("hung.txt"));
            }
        }

        [Fact]
        public void CrashesThatReachMaxRetryGiveUp()
        {
            // Every start fails the same way, with an exception line in the console log.
            string script = "echo start >> starts.txt; echo 'Unhandled exception' >> console.log\n";
            using (MonitorRun run = new MonitorRun().Start(script, 3, "--max_retry", "2"))
            {
                // With --max_retry 2, exactly two starts are made and the exit code is 2.
                Assert.Equal(2, run.ExitCode);
                Assert.Contains("TELEMETRY CAPTURE HAS GIVEN UP", run.Output);
                Assert.Equal("start\nstart\n", run.Read("starts.txt"));
            }
        }
    }
}
