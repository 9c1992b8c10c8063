using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

using RSG.Base.Logging;
using RSG.Base.OS;

using System.IO;

namespace TesterMonitor
{
    class Program
    {
        static readonly String AUTHOR = "Sample Author";
        static readonly String EMAIL = "author@studio.example";

        static readonly String APP_NAME = "TesterMonitor";
        static readonly String WIKI = "https://wiki.studio.example/index.php/Test_Farm";

        // 5 seconds after we kill the SYSTRAY application, let it rest (we figured out this is best practice when you kill apps)
        static readonly int SLEEP_AFTERKILL_SYSTRAY = 5000;
        
        // Number of retries
        static readonly int MAX_CRASH_DEFAULT = 10;
        
        // How often do we poll the log file
        static readonly int LOG_POLL_DEFAULT = 10000;
        
        // How long can the log file be silent before we consider the app as crashed
        static readonly int SILENT_LOG_TIME_MAX_DEFAULT = 300000;  
        
        // How many log lines do we display, when force quitting an application
        static readonly int LOG_LINES_IN_CRASH_DEFAULT = 5;
        
        // Console log filename - we may be trying to restart the game, but the logfile may not be deleted immediately
        // so we should keep a log file handle.
        static readonly String CONSOLE_LOG_DEFAULT = @"X:\maptester_logfiles\maptester_everything.log";
        
        // Default script name that launches the game
        static readonly String LAUNCH_SCRIPT_DEFAULT = @"N:\Studio\Builders\testfarm\everything1.bat";

        // Responsefile to use if we need to have the game skip a few telemetry nodes
        static readonly String RESPONSE_FILE_DEFAULT = @"N:\Studio\Builders\testfarm\everything1_skip.rsp";

        // Plea note changing any of the strings to change the look of the application's output
        // without first running regex againt a copy of the log file.
        static readonly String SKIP_TELEMETRY_COMMANDLINE = "skip_telemetry_samples";
        /// <summary>
        /// This pattern is tested after REGEX_SAMPLE. A last-sample line that also fits the sample
        /// pattern is counted as a sample and does not end the capture.
        /// </summary>
        static readonly String REGEX_LAST_SAMPLE = @"(.*)LAST TELEMETRY SAMPLE(.*)";
        /// <summary>
        /// Group 1 takes the sample number from a line such as "TELEMETRY SAMPLE #12 was captured
        /// ok", which yields 12. The digits go through int.Parse, so a run too long for an int
        /// throws, and the top-level catch turns that into EXIT_CRITIC.
        /// </summary>
        static readonly String REGEX_SAMPLE = @".*TELEMETRY SAMPLE\s+\#(\d+)\s+was captured ok.*";
        /// <summary>
        /// This match is case-sensitive and hits any line that contains "exception" anywhere. Each
        /// line is tested against it before the sample patterns, so a line that matches both counts
        /// as a crash.
        /// </summary>
        static readonly String REGEX_CRASH = @"(.*)exception(.*)";

        // Timeout for showing a warning that we are about to consider the app is crashing.
        static readonly int WARNING_TIMEOUT = 60000;

        // Exit codes
        static readonly int EXIT_SUCCESS = 0;
        static readonly int EXIT_WARNING = 1;
        static readonly int EXIT_ERROR = 2;
        static readonly int EXIT_CRITIC = 3;

        // Arguments
        static readonly String OPTION_VERBOSE = "verbose";
        static readonly String OPTION_LOG = "log";
        static readonly String OPTION_UNILOG = "unilog";
        static readonly String OPTION_NEW_UNILOG = "new_unilog";
        static readonly String OPTION_NOPOPUP = "nopopups";
        static readonly String OPTION_HELP = "help";
        static readonly String OPTION_DEBUG = "debug";
        static readonly String OPTION_LOG_TIMEOUT = "log_timeout";
        static readonly String OPTION_LOG_POLL = "log_poll";
        static readonly String OPTION_MAX_RETRY = "max_retry";
        static readonly String OPTION_CONSOLE_LOG = "console_log";
        static readonly String OPTION_LAUNCH_SCRIPT = "launch_script";
        static readonly String OPTION_SKIP_FILENAME = "skip_filename";
        static readonly String OPTION_LOG_LINES = "log_lines";       
   
        private static bool Verbose { get; set; }

        // Write to universal log if "--verbose" option was specified.
        private static void VerboseMsg(String message, params Object[] args)
        {
            if (Verbose) Log.Log__Message(message, args);
        }

        private static void VerboseWarning(String message, params Object[] args)
        {
            if (Verbose) Log.Log__Warning(message, args);
        }

        private static void VerboseProfile(String message, params Object[] args)
        {
            if (Verbose) Log.Log__Profile(message, args);
        }

        private static Getopt GetOptions(string[] args)
        {
            LongOption[] opts = new LongOption[] {
                new LongOption(OPTION_HELP, LongOption.ArgType.None, 'h',
                    "Show help/usage"),
                 new LongOption(OPTION_LOG, LongOption.ArgType.Optional, 'l',
                    "Usage of log files."),
                new LongOption(OPTION_NEW_UNILOG, LongOption.ArgType.None, 'y',
                    "Use new unilog."),
                new LongOption(OPTION_NOPOPUP, LongOption.ArgType.None, 'n',
                    "Disable popups."),
                new LongOption(OPTION_VERBOSE, LongOption.ArgType.None, 'z',
                    "Output Verbose to the console."),
                new LongOption(OPTION_UNILOG, LongOption.ArgType.Optional, 'u',
                    "Use the universal log."),
                new LongOption(OPTION_DEBUG, LongOption.ArgType.None, 'd',
                    "Allow Visual Studio debugger to be attached."),
                new LongOption(OPTION_LOG_TIMEOUT, LongOption.ArgType.Required, 't',
                    "Timeout (ms) of log inactivity that would indicate a crash."),
                new LongOption(OPTION_LOG_POLL, LongOption.ArgType.Required, 'p',
                    "Poll rate (ms) of log file."),
                new LongOption(OPTION_MAX_RETRY, LongOption.ArgType.Required, 'r',
                    "Maximum number of retries."),
                new LongOption(OPTION_CONSOLE_LOG, LongOption.ArgType.Optional, 'c',
                    "Console log filename."),
                new LongOption(OPTION_LAUNCH_SCRIPT, LongOption.ArgType.Optional, 's',
                    "Script that is called that launches the game."),
                    new LongOption(OPTION_SKIP_FILENAME, LongOption.ArgType.Optional, 'k',
                    "Filename of response file that will log the nodes captured."),
                new LongOption(OPTION_LOG_LINES, LongOption.ArgType.Required, 'x',
                    "Last n log lines to display upon a crash.")
                    
            };
            return (new Getopt(args, opts));
        }
       

        private static void ShowCrash(int logLinesToShowUponCrash, List<String> logLines, int timeoutMs)
        {
            // The seconds shown are the configured timeout, even when the crash came from an
            // exception line rather than from silence.
            Log.Log__Warning("Crash or Hang Detected ( no samples written in last {1} seconds) : Showing last {0} log lines ",logLinesToShowUponCrash,timeoutMs/1000);
            
            // Find the starting position of the lines to show
            int start = Math.Max(logLines.Count - logLinesToShowUponCrash, 0);
           
            // Let's show the last few lines, it may help us figure out what happened.
            for (int i = start; i < logLines.Count; i++)
            {
                Log.Log__Warning(logLines[i]);
            }
        }

        private static void RestartGame(Process process)
        {          
            Log.Log__Message("Stopping process");
            // Kill ends the shell and the game it started, Close releases the handle. Start then
            // reuses the StartInfo that LaunchGame filled in.
            process.Kill(true);
            process.Close();

            Log.Log__Message("Starting process");            
            process.Start();  
        }

        private static void LaunchGame(Process process, String launchScript)
        {
            // When the script is missing, nothing is started and StartInfo stays empty. The restart
            // after the timeout then throws, and the top-level catch handles it.
            if (System.IO.File.Exists(launchScript))
            {                
                process.StartInfo.FileName = Environment.ExpandEnvironmentVariables("cmd.exe");
                // cmd /C runs the batch file and exits, so the process being watched is the shell,
                // not the game itself.
                process.StartInfo.Arguments = Environment.ExpandEnvironmentVariables("/C \"" + launchScript + "\"");
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start(); 
               
            }
        }

        private static void DeletePreviousLogFile(String consoleLogFilename)
        {
            if (System.IO.File.Exists(consoleLogFilename))
            {
                Log.Log__Message("Delete {0}", consoleLogFilename);
                System.IO.File.Delete(consoleLogFilename);
            }
        }


        private static void KillSysTrayRfs()
        {
            // Kill running sys tray rfs.
            String sysTrayRFS = "SysTrayRfs";
            foreach (Process p in Process.GetProcesses())
            {
                // Process names are compared without regard to case.
                if (String.Compare(p.ProcessName,sysTrayRFS,true) ==0)
                {
                    Log.Log__Message("Kill SysTrayRfs");
                    p.Kill();
                }                   
            }

            Log.Log__Message("Sleep {0}", SLEEP_AFTERKILL_SYSTRAY / 1000);
            // This pause runs even when no process was found to kill.
            Thread.Sleep(SLEEP_AFTERKILL_SYSTRAY);
        }

        static int Main(string[] args)
        {
            int exitCode = EXIT_SUCCESS;   // exit code, will be set to non-zero in case of warnings/errors          
            Getopt opts = GetOptions(args);            
            LogFactory.CreateUniversalLogFile(Log.StaticLog);
            LogFactory.CreateApplicationConsoleLogTarget();

            // Not sure if we should go on after a crash in the application
            bool GoOnAfterFatal = false; //Set to false
            
            // Command line parameters
            int maxCrash = (opts.HasOption(OPTION_MAX_RETRY)) ? int.Parse(opts[OPTION_MAX_RETRY] as string) : MAX_CRASH_DEFAULT;
            int logPoll = (opts.HasOption(OPTION_LOG_POLL)) ? int.Parse(opts[OPTION_LOG_POLL] as string) : LOG_POLL_DEFAULT;
            int logTimeout = (opts.HasOption(OPTION_LOG_TIMEOUT)) ? int.Parse(opts[OPTION_LOG_TIMEOUT] as string) : SILENT_LOG_TIME_MAX_DEFAULT;
            int logLines = (opts.HasOption(OPTION_LOG_LINES)) ? int.Parse(opts[OPTION_LOG_LINES] as string) : LOG_LINES_IN_CRASH_DEFAULT;
            string consoleLogFilename = (opts.HasOption(OPTION_CONSOLE_LOG)) ? opts[OPTION_CONSOLE_LOG] as string : CONSOLE_LOG_DEFAULT;
            string launchScript = (opts.HasOption(OPTION_LAUNCH_SCRIPT)) ? opts[OPTION_LAUNCH_SCRIPT] as string : LAUNCH_SCRIPT_DEFAULT;
            string skipFilename = (opts.HasOption(OPTION_SKIP_FILENAME)) ? opts[OPTION_SKIP_FILENAME] as string : RESPONSE_FILE_DEFAULT;
            string logFilename = (opts.HasOption(OPTION_LOG)) ? opts[OPTION_LOG] as string : String.Empty;
            
            bool noPopUps=opts.HasOption(OPTION_NOPOPUP);           
            bool debugMode = opts.HasOption(OPTION_DEBUG);
            Verbose = opts.HasOption(OPTION_VERBOSE);
         
            // Wait for debugger to attach if needed
            if (debugMode && !System.Diagnostics.Debugger.IsAttached)
            {
                    System.Console.WriteLine("Attach debugger or press any key to continue...");
                    System.Console.ReadKey();
            }
         
                        
            // Get the version of the application from the Assembly
            string applicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Show the header
            string helloLine = String.Format("{0} v{1}",APP_NAME,applicationVersion);
            string helloMsg = String.Format("=== {0} ===\n\n  {3}\n\n  Command Line: {1}.exe \n\n\t{2}\n", helloLine, APP_NAME, String.Join(" ", args), WIKI);
            Log.Log__Message(helloMsg);

            // Display on the console
            if (opts.HasOption(OPTION_HELP))
            {
                // Help returns 0 before the game is launched or any files are touched.
                if (!Verbose) System.Console.WriteLine("\n{0}", helloMsg);
                System.Console.WriteLine(opts.Usage());

                // Exit Program.
                return (EXIT_SUCCESS);
            }
            
           
            // External process to capture printed output
            var proc = new Process();

            var runningLog = new List<String>();
            try
            {

                Log.Log__Message("=== {1} Started @ {0} ===", DateTime.Now, APP_NAME);
                Log.Log__Message("\n");

                Log.Log__Message("- Poll logfile {0} every {1}s", consoleLogFilename,logPoll/1000);
                Log.Log__Message("- Considered crashed after no logfile activity for {0}s",logTimeout/1000);
                Log.Log__Message("- Restarts captures for max of {0} retries", maxCrash);
                Log.Log__Message("- Show last {0} log lines upon crash.", logLines);
                Log.Log__Message("- Runs {0}", launchScript);
                Log.Log__Message("- Uses response file {0}", skipFilename);
                
                Log.Log__Message("- Last sample regex {0}",REGEX_LAST_SAMPLE);
                Log.Log__Message("- Sample regex {0}",REGEX_SAMPLE);
                Log.Log__Message("- Crash regex {0}", REGEX_CRASH);
                Log.Log__Message("\n");

                int samplesCaptured = 0;
                int crashed = 0;
                int silentSampleTime = 0;
                long previousFilePosition = 0;

                // Bool to decide whether we need to use the resp file to skip a node
                // as we cannot keep track of where the crash occured in the pipeline
                bool flipFlop = true;

                // The last telemetry sample was detected
                bool lastTelemetrySampleComplete = false;
                
                // Kill SysTray RFS process
                KillSysTrayRfs();

                // Delete previous logfiles
                DeletePreviousLogFile(consoleLogFilename);

                // Delete the skip filename, we may have left it behind.
                if(System.IO.File.Exists(skipFilename))
                {
                    Log.Log__Warning("{0} already exists and has been deleted",skipFilename);
                    // A skip file left over from an earlier run would make the first launch skip
                    // samples, so it is removed before starting.
                    System.IO.File.Delete(skipFilename);
                }
                
                
                // Restart Game 
                LaunchGame(proc, launchScript);

                do
                {
                    // Sleep N ms and check the log file again
                    Log.Log__Message("Sleep {0}", logPoll/1000);
                    Thread.Sleep(logPoll);
                    bool fatalExceptionDetected = false;

                    // One poll interval is added to the silence before the new lines are read, and any
                    // captured sample resets it to zero. The silence also grows while the log file is
                    // missing, so a game that dies before creating it is timed out too.
                    silentSampleTime += logPoll;

                    if (System.IO.File.Exists(consoleLogFilename))
                    {
                        // Open the log file in shared mode so we can see the output as the file is written.
                        FileStream fs = new FileStream(consoleLogFilename, FileMode.Open,FileAccess.Read, FileShare.ReadWrite);
                        StreamReader reader = new StreamReader(fs);

                        // Seek to the last line we processed
                        reader.BaseStream.Seek(previousFilePosition, SeekOrigin.Begin);

                        // Process the file - crash detection, parsing information //
                        String logLine = String.Empty;
                        int numLogLines = 0;
                        while ((logLine = reader.ReadLine()) != null)
                        {
                            VerboseMsg(logLine);
                           
                            // Keep track of the log lines
                            runningLog.Add(logLine);
                            numLogLines++;
                           
                            // Extract useful information from the log.
                            if (Regex.IsMatch(logLine,  REGEX_CRASH))
                            {
                                fatalExceptionDetected = true;
                                // The loop stops at the first crash line. Later lines in this poll
                                // are neither shown nor scanned.
                                break;
                            }                                                       
                            else if (Regex.IsMatch(logLine, REGEX_SAMPLE))
                            {                               
                                silentSampleTime = 0;
                                Match m = Regex.Match(logLine, REGEX_SAMPLE);
                                var telemetrySampleNumber = int.Parse(m.Groups[1].Value);
                                samplesCaptured++;

                                Log.Log__Message("====TELEMETRY SAMPLE {0} DETECTED IN LOG : (Total Captured {1}) ====", telemetrySampleNumber, samplesCaptured);                                
                                
                                //  If -skip_telemetry_samples=X appears on the command line, then X samples have been skipped.
                                if (telemetrySampleNumber < (samplesCaptured - 1))
                                {
                                    Log.Log__Warning("Sample #{0} is not expected, should be >= #{1}", telemetrySampleNumber, samplesCaptured);
                                }


                                // If the biggest sample number detected is possibly cached, we should also write
                                // a resume file. If the sample detected is smaller then samplecaptured - 1
                                // then there was no caching and the file has already been deleted.
                                // No need to write another one.
                                WriteResumeFile(skipFilename, samplesCaptured);

                            }
                            else if (Regex.IsMatch(logLine, REGEX_LAST_SAMPLE))
                            {

                                lastTelemetrySampleComplete = true;
                                Log.Log__Message("================================================================");
                                Log.Log__Message("The last telemetry sample was detected - the capture is complete");
                                Log.Log__Message("================================================================");
                                Log.Log__Message("Summary : {0} samples captured, {1} crashes", samplesCaptured,crashed);
                                Log.Log__Message("================================================================");

                                // The skip file is removed once the capture completes, so the next
                                // run starts from the first sample.
                                if (System.IO.File.Exists(skipFilename))
                                {
                                    System.IO.File.Delete(skipFilename);
                                }

                                
                            }
                        }

                        if (numLogLines > 0)
                        {
                            Log.Log__Message("Read {0} lines",numLogLines);
                        }

                        // Get the last position in the file.
                        previousFilePosition = reader.BaseStream.Position;
                        reader.Close();
                        fs.Close();
                    }

                    //
                    // The following tests the not crashed condition (where we expect something to happen)
                    //
                    if ((logTimeout - silentSampleTime) <= WARNING_TIMEOUT)
                    {
                        int warningTimeSeconds =  (logTimeout - silentSampleTime)/1000 ;
                        if (warningTimeSeconds > 0)
                        {
                            Log.Log__Warning("Warning: Timeout in {0} seconds", warningTimeSeconds);
                        }
                    }



                    //
                    // The following test the crashed condition (where we expect something to happen)
                    // 
                    if (fatalExceptionDetected || silentSampleTime > logTimeout )
                    {
                        // Let's show the last few lines, it may help us figure out what happened.
                        ShowCrash(logLines, runningLog, logTimeout);

                        // As we are starting the game, we reset the file position      
                        silentSampleTime = 0;
                        // The log file is deleted before the restart, so reading must start
                        // again from byte 0 of the new file, with an empty line history.
                        previousFilePosition = 0;
                        runningLog.Clear();
                        crashed++;

                        // Too many crashes? Exit the application               
                        if (crashed < maxCrash)
                        {
                            Log.Log__Message("\n\n\n==================================================");
                            Log.Log__Message("#Crashes = {0}/{1}", crashed, maxCrash);

                            // Kill sys tray rfs
                            KillSysTrayRfs();
                            // The old log is deleted before the restart so that reading from
                            // position 0 sees only the new run's output.
                            DeletePreviousLogFile(consoleLogFilename);

                            // After a crash+delete console log, let's write the skiponce file to skip a telemetry node
                            // so we have some possibility of skipping it. Use flipflop, so it has an equal chance of adding
                            // or not adding.
                            if (flipFlop)
                            {
                                // This overwrites the per-sample resume file with the same
                                // count, so the restart resumes right after the last sample
                                // seen.
                                WriteResumeFile(skipFilename, samplesCaptured);
                            }
                            else
                            {
                                WriteResumeFile(skipFilename, samplesCaptured + 1);
                            }

                            // Flip the skip to the other position.
                            flipFlop = !flipFlop;
                       
                            // Restart game
                            RestartGame(proc);
                        }
                        else
                        {
                            Log.Log__Error("#Crashes = {0}/{1}", crashed, maxCrash);
                            Log.Log__Error("TELEMETRY CAPTURE HAS GIVEN UP THE GAME IS CRASHING TOO MUCH.");

                            // Set the flag so the game finishes
                            lastTelemetrySampleComplete = true;
                        }
                    }                        

                  
                    
                } while (!lastTelemetrySampleComplete); // loop until the last sample is detected or we gave up after too many crashes.
  

                // Warnings from crashes or unexpected samples give exit code 1 even when the
                // capture completes. Errors are checked second, so they override warnings with 2.
                if (Log.StaticLog.HasWarnings)
                {
                    VerboseWarning("*** {0} : Warnings encountered - please review logs & console output. ***",APP_NAME);
                    exitCode = EXIT_WARNING;
                }
                if (Log.StaticLog.HasErrors)
                {
                    VerboseWarning("*** {0} : Errors encountered - please review logs & console output. ***", APP_NAME);
                    exitCode = EXIT_ERROR;
                }

                Log.Log__Message("=== {1} Finished @ {0} with exit code {2} ===", DateTime.Now, APP_NAME,exitCode);
            }
            catch (Exception ex)
            {
                proc.Close();
                Log.Log__Exception(ex, "*** Top Level Exception in {0} ***\n===Msg===\n{1}\n===Stack trace===\n{2}", APP_NAME, ex.Message, ex.StackTrace);
                // The flag is always false, so this path returns EXIT_CRITIC before
                // ApplicationShutdown runs.
                if (!GoOnAfterFatal)
                {
                    Log.Log__Message("Exiting with {0}", EXIT_CRITIC);                    
                    return (EXIT_CRITIC);  
                }
            

            }
            // Errors logged by the catch block, when the code above does not return, still force
            // exit code 2.
            if (Log.StaticLog.HasErrors)
            {                
                exitCode = EXIT_ERROR;
            }
            Environment.ExitCode = exitCode;
            Log.Log__Message("Exiting with {0}", exitCode);
            LogFactory.ApplicationShutdown();         
            return exitCode;
        }


        /// <summary>
        /// Writes a resumefile to skip a certain number of telemetry samples
        /// </summary>
        /// <param name="skipFilename"></param>
        /// <param name="sampleCaptured"></param>
        private static void WriteResumeFile(string skipFilename, int sampleCaptured)
        {
            // write a skip file so we can restart and skip the nodes we captured already.
            TextWriter writer = new StreamWriter(skipFilename);
            // The writer truncates any existing file, so with 7 samples the file holds only the
            // single line "-skip_telemetry_samples=7".
            writer.WriteLine("-{1}={0}", sampleCaptured, SKIP_TELEMETRY_COMMANDLINE);
            writer.Close();
        }
    }
}
