/*
 * Runs as a console tool that maps the first argument, compared in lower case, to actions that
 * report on and control a .NET profiler agent: status, install, uninstall, global enable and
 * disable, attach, IIS restart and several cleanups. Status is built in a static PID-to-Entry map
 * from three sources in a fixed order. First comes the managed-process scan of this process's own
 * bitness. Then, on a 64-bit machine, it parses the output of the companion executable of the
 * other bitness run with --enum-clr-processes. Last, agent state from shared-memory markers is
 * laid over the result. A user-issued attach that fails on a 64-bit machine is retried once
 * through that companion with --attach, and most actions hand their return value to
 * Environment.Exit as the exit code.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TordaZa.Tools
{
    class TordaZaTools
    {
        /// <summary>
        /// Companion executable started when this process is 32-bit (pointer size 4), both for the
        /// extra process scan and for the attach retry.
        /// </summary>
        private const string PATH_TO_64_BIT_TOOL = "DallaTo.exe";
        /// <summary>
        /// Companion executable started when this process is 64-bit.
        /// </summary>
        private const string PATH_TO_32_BIT_TOOL = "TordaZaTools.exe";
        /// <summary>
        /// Hidden options used when one bitness copy calls the other; Main compares them with the
        /// lower-cased first argument, so they must stay lower case to ever match.
        /// </summary>
        private const string CMD_ATTACH = "--attach";
        private const string CMD_ENUM_CLR_PROCESSES = "--enum-clr-processes";

        private static void debugReadLine()
        {
        }

        /// <summary>
        /// Keyed by PID, so a process reported by both scans or by a marker ends up as one entry
        /// and the later write wins; nothing here removes entries.
        /// </summary>
        private static Dictionary<int, Entry> ourPID2Entry = new Dictionary<int, Entry>();

        /// <summary>
        /// Parses lines of the form "pid=&lt;number&gt; &lt;runtime version&gt;"; lines without the
        /// prefix, without a space after the number, or with an unparsable number are skipped. For
        /// example "pid=1234 v4.0.30319" records PID 1234 as ready for attach, while any version
        /// not starting with "v4" is recorded as started without profiler. is32bit describes the
        /// copy that produced the lines, not necessarily this process.
        /// </summary>
        private static void processCLRApplications(String[] output, bool is32bit)
        {
            foreach (String line in output)
            {
                if (line.StartsWith("pid="))
                {
                    String trimmed = line.Substring("pid=".Length);
                    int index = trimmed.IndexOf(' ');
                    if (index != -1)
                    {
                        int pid;
                        try
                        {
                            // int.Parse throws on text such as "12a"; the catch turns that into
                            // skipping the line.
                            pid = int.Parse(trimmed.Substring(0, index));
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // Trim also removes a trailing '\r' left behind when CRLF output is split
                        // on '\n' only.
                        String runtimeVersion = trimmed.Substring(index).Trim();
                        String status;
                        if (runtimeVersion.StartsWith("v4"))
                        {
                            if (is32bit)
                            {
                                status = ApplicationStatus.WITHOUT_AGENT_ATTACHABLE_32BIT;
                            } else {
                                status = ApplicationStatus.WITHOUT_AGENT_ATTACHABLE_64BIT;
                            }
                        } else {
                            status = ApplicationStatus.WITHOUT_AGENT;
                        }
                        // Overwrites any entry already stored for this PID, so the companion's
                        // scan replaces this copy's status for a PID that both report.
                        ourPID2Entry[pid] = new Entry(pid, status, CLRNatives.getSessionName(pid));
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: both scans run before the marker pass, so agent state from markers
        /// replaces the "without agent" status from the scans and not the reverse.
        /// </summary>
        private static void fillEntries()
        {
            bool is32bit = IntPtr.Size == 4;
            // Scan processes running .NET runtime without the profiler agent
            processCLRApplications(CLRNatives.getManagedProcesses().Split('\n'), is32bit);

            if (CLRNatives.is64BitMachine())
            {
                // The companion's lines are parsed with the flag inverted, because they describe
                // processes seen from the opposite bitness.
                String tordaZaToolsPath = is32bit ? PATH_TO_64_BIT_TOOL : PATH_TO_32_BIT_TOOL;
                try
                {
                    string output;
                    // Output is parsed only when the companion exits with code 0; a nonzero exit
                    // leaves the map with this copy's scan alone.
                    if (Utils.execute(tordaZaToolsPath, new string[] { CMD_ENUM_CLR_PROCESSES }, null, out output) == 0)
                    {
                        processCLRApplications(output.Split('\n'), !is32bit);
                    }
                }
                catch (Exception e)
                {
                    // A companion that cannot be started is reported but does not stop the status
                    // report.
                    Utils.printError("Failed to run " + tordaZaToolsPath + ": " + e.Message);
                }
            }

            // Update state of the .NET runtimes loaded with profiler agent
            ShMemMarker[] markers = ShMemMarker.fill(ShMemMarker.MARKER_TYPE_BIT_AGENT);
            // A null array means no markers, and the scan results stand unchanged.
            if (markers != null)
            {
                foreach (ShMemMarker shMemMarker in markers)
                {
                    int port = shMemMarker.myPort;
                    // Markers with a port of zero or less are ignored, so that PID keeps whatever
                    // status the scans gave it.
                    if (port > 0)
                    {
                        int pid = shMemMarker.myPID;
                        String sessionName = shMemMarker.getSessionName();
                        String status;
                        // The attached bit wins when both bits are set; a marker with neither bit
                        // gets AGENT_UNKNOWN.
                        if ((shMemMarker.myType & ShMemMarker.MARKER_TYPE_BIT_AGENT_ATTACHED) != 0)
                        {
                            status = ApplicationStatus.AGENT_ATTACHED;
                        }
                        else if ((shMemMarker.myType & ShMemMarker.MARKER_TYPE_BIT_AGENT_LOADED_ON_START) != 0)
                        {
                            status = ApplicationStatus.AGENT_LOADED_ON_START;
                        }
                        else
                        {
                            status = ApplicationStatus.AGENT_UNKNOWN;
                        }
                        Entry entry;
                        // An entry that already exists keeps its scan-time session name unless the
                        // marker supplies a nonempty one. A PID that neither scan found is added
                        // from the marker alone.
                        if (ourPID2Entry.TryGetValue(pid, out entry))
                        {
                            entry.Status = status;
                            if (sessionName.Length > 0)
                            {
                                entry.SessionName = sessionName;
                            }
                        }
                        else
                        {
                            entry = new Entry(pid, status, sessionName);
                            ourPID2Entry[pid] = entry;
                        }
                        // Set in both branches; entries that only the scans created keep Port 0,
                        // which the table shows as an empty cell.
                        entry.Port = port;
                    }
                }
            }
        }

        /// <summary>
        /// Entries are collected before anything is printed. The agent DLL status is queried with
        /// false and, only on a 64-bit machine, also with true.
        /// </summary>
        private static void printStatus()
        {
            fillEntries();

            Console.WriteLine(CLRNatives.getAgentDllStatusSafe(false));
            if (CLRNatives.is64BitMachine())
            {
                Console.WriteLine(CLRNatives.getAgentDllStatusSafe(true));
            }
            Console.WriteLine();
            Console.WriteLine(MonitoringServerHelper.getMonitoringServerStateSafe());
            Console.WriteLine();

            if (ourPID2Entry.Count > 0)
            {
                Console.WriteLine("Running .NET applications:");
                // Values are copied into an array; row order follows dictionary enumeration, not
                // PID order.
                Entry[] entries = new List<Entry>(ourPID2Entry.Values).ToArray();
                Utils.printLocalApplicationsTable(entries);
            } else {
                Console.WriteLine("No running .NET applications detected");
            }

            Console.WriteLine();
            Console.WriteLine(CLRProfilingControls.isProfilingEnabled()
                    ? "Profiling of all processes that will start: enabled"
                    : "Profiling of all processes that will start: disabled"
                );
            Console.WriteLine("Profiler startup options: " + CLRProfilingControls.getStartupOptions());

            debugReadLine();
        }


        /// <summary>
        /// Returns 0 when profiling was already off or was turned off, and 1 when the disable call
        /// throws. The enabled check comes before the administrator check, so a non-administrator
        /// gets success when there is nothing to do. Otherwise ensureIsAdministrator throws past
        /// this method to the caller.
        /// </summary>
        private static int disableProfiling()
        {
            if (!CLRProfilingControls.isProfilingEnabled())
            {
                Console.WriteLine("Nothing to do: profiling is not enabled.");
                return 0;
            }

            Utils.ensureIsAdministrator();

            try
            {
                CLRProfilingControls.disableProfiling();
            } catch (Exception e)
            {
                Utils.printError(e.Message);
                return 1;
            }

            Console.WriteLine("Profiling has been disabled.");
            debugReadLine();
            return 0;
        }

        /// <summary>
        /// args[0] is the action word, so at most one further argument, the comma-separated startup
        /// options, is allowed; without it the empty string is passed. Return codes: 2 for too many
        /// arguments, 3 for an option that validateStartupOptions rejects (it returns the rejected
        /// text, or null or empty when all are valid), 4 for a registration failure or any
        /// exception, 0 for success.
        /// </summary>
        private static int enableProfiling(String[] args)
        {
            String startupOptions;
            if (args.Length > 2)
            {
                Utils.printError("Invalid command line\nUsage: " + args[0] + " [comma-separated list of startup options]");
                return 2;
            }

            startupOptions = "";
            if (args.Length == 2)
            {
                startupOptions = args[1];
                String invalid = CLRNatives.validateStartupOptions(startupOptions);
                if (!String.IsNullOrEmpty(invalid))
                {
                    Utils.printError("Invalid startup option: " + invalid + "\nSee http://www.tordaza.com/docs/dotnet/help/startup_options.jsp");
                    return 3;
                }
            }

            // Options are checked before privileges, so bad options are reported even to a
            // non-administrator.
            Utils.ensureIsAdministrator();

            try
            {
                // The agent is registered before profiling is enabled, and the monitoring server
                // is started only after enabling succeeded; any exception on the way gives code 4.
                if (!CLRProfilingControls.ensureAgentRegistered())
                {
                    Utils.printError("Profiler agent failed to register. See the log file for detail.");
                    return 4;
                }
                CLRProfilingControls.enableProfiling(startupOptions);
                MonitoringServerHelper.ensureMonitoringServerIsRunning();
            }
            catch (Exception e)
            {
                Utils.printError(e.Message);
                return 4;
            }
            
            Console.WriteLine("Profiling has been enabled.");
            debugReadLine();
            return 0;
        }

        /// <summary>
        /// Serves both the user-facing 'attach' command and the hidden --attach used by the
        /// companion. isUserAction is false for the hidden one, which skips the message,
        /// registration, server start and the cross-bitness retry, so a failed attach cannot pass
        /// back and forth between the two copies. Return codes: 5 for a wrong argument count, 6 for
        /// a bad PID, 7 when attach failed.
        /// </summary>
        private static int handleAttach(string[] args, bool isUserAction)
        {
            if (args.Length != 2)
            {
                Utils.printError("Invalid command line\nUsage: " + args[0] + " PID");
                return 5;
            }

            String pidStr = args[1];

            int pid;
            // For example "0", "-5" and "abc" all give code 6.
            if (!int.TryParse(pidStr, out pid) || pid <= 0)
            {
                Utils.printError("Invalid PID: " + pidStr);
                return 6;
            }

            if (isUserAction)
            {
                Console.WriteLine("Attaching to PID: " + pid);
                CLRProfilingControls.ensureAgentRegistered();
                MonitoringServerHelper.ensureMonitoringServerIsRunning();
            }
            String attachResult = CLRNatives.attach(pid);
            String attachSucceeded = "Attach succeeded.\nRun the tool with 'status' option to learn the profiler agent port.";
            // A null result from CLRNatives.attach means success; any other string is the text of
            // the failure.
            if (attachResult == null)
            {
                Console.WriteLine(attachSucceeded);
                return 0;
            }
            else
            {
                // Retries through the other-bitness copy. Only its exit code is checked and its
                // output is dropped; if it fails too, this copy's own error text is printed. An
                // exception from starting it is not caught here and reaches Main's handler.
                if (isUserAction && CLRNatives.is64BitMachine())
                {
                    bool is32bitToolCopy = IntPtr.Size == 4;
                    String otherToolExe = is32bitToolCopy ? PATH_TO_64_BIT_TOOL : PATH_TO_32_BIT_TOOL;
                    String output;
                    if (Utils.execute(otherToolExe, new string[] { CMD_ATTACH, pidStr }, null, out output) == 0)
                    {
                        Console.WriteLine(attachSucceeded);
                        return 0;
                    }
                }
                Utils.printError("Attach failed:\n" + attachResult);
                return 7;
            }
        }

        /// <summary>
        /// Requires administrator rights even when IIS is absent. Returns 1 if stopping fails, in
        /// which case start is not tried, 2 if starting fails, and 0 on restart or when there is
        /// nothing to do.
        /// </summary>
        private static int restartIIS()
        {
            Utils.ensureIsAdministrator();
            if (!CLRNatives.isIISInstalled())
            {
                Console.WriteLine("Nothing to do: IIS is not installed.");
                return 0;
            }
            else
            {
                Console.WriteLine("Stopping IIS services...");
                if (!CLRNatives.stopIIS())
                {
                    Utils.printError("Cannot stop IIS services.");
                    return 1;
                }
                Console.WriteLine("Starting IIS services...");
                if (!CLRNatives.startIIS())
                {
                    Utils.printError("Cannot start IIS services.");
                    return 2;
                }
                Console.WriteLine("IIS services have been restarted.");
                debugReadLine();
                return 0;
            }
        }
        
        /// <summary>
        /// The monitoring server is started only after registration succeeded; a failed
        /// registration returns 1.
        /// </summary>
        private static int installProfiler()
        {
            Utils.ensureIsAdministrator();
            if (!CLRProfilingControls.ensureAgentRegistered())
            {
                Utils.printError("Profiler agent failed to register. See the log file for detail.");
                debugReadLine();
                return 1;
            }
            Console.WriteLine("Profiler agent has been registered.");
            MonitoringServerHelper.ensureMonitoringServerIsRunning();
            debugReadLine();
            return 0;
        }

        /// <summary>
        /// Reverses install and enable in this order: disable profiling, unregister the agent,
        /// remove the monitoring server. Returns 1 if disabling fails and 2 if unregistering fails;
        /// the server is removed only when both steps succeeded.
        /// </summary>
        private static int uninstallProfiler()
        {
            Utils.ensureIsAdministrator();
            if (disableProfiling() != 0)
            {
                Utils.printError("Failed to disable profiling.");
                debugReadLine();
                return 1;
            }
            if (!CLRProfilingControls.ensureAgentUnregistered())
            {
                Utils.printError("Profiler agent failed to unregister. See the log file for detail.");
                debugReadLine();
                return 2;
            }
            Console.WriteLine("Profiler agent has been unregistered.");
            MonitoringServerHelper.uninstallMonitoringServer();
            debugReadLine();
            return 0;
        }

        private static void printGUID()
        {
            // The GUID appears twice, once on its own line and once in the COR_PROFILER assignment
            // a user would copy.
            Console.WriteLine("\r\n" +
                        "The profiler GUID: " + CLRNatives.GUID + "\r\n" +
                        "\r\n" +
                        "You may need the GUID to manually start a standalone application with the profiler\r\n" +
                        "by setting environment variables as shown below:\r\n" +
                        "\r\n" +
                        "  set COR_ENABLE_PROFILING=1\r\n" +
                        "  set COR_PROFILER=" + CLRNatives.GUID + "\r\n" +
                        "  set YNP_STARTUP_OPTIONS=<startup options>\r\n" +
                        "\r\n" +
                        "Please find detailed description of the startup options at\r\n" +
                        "http://www.tordaza.com/docs/dotnet/help/startup_options.jsp\r\n" +
                        "\r\n" +
                        "Note: profiler DLLs must be registered with 'TordaZaTools.exe install'.\r\n"
                    );
        }

        static void Main(string[] args)
        {
            // Invariant culture keeps parsing and formatting the same under any user locale,
            // including the int parsing of scan output.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            
            String action;
            // Process these options here, so as not to print the help
            if (args.Length > 0)
            {
                try
                {
                    // Hidden options return before the banner. --attach exits with handleAttach's
                    // code. --enum-clr-processes prints the raw scan lines that the calling copy
                    // parses, and returning from Main gives exit code 0.
                    switch (args[0].ToLower())
                    {
                        case CMD_ATTACH:
                            Environment.Exit(handleAttach(args, false));
                            return;
                        case CMD_ENUM_CLR_PROCESSES:
                            Console.WriteLine(CLRNatives.getManagedProcesses());
                            return;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception in a hidden option prints its message and exits with -1.
                    Utils.printError(e.Message);
                    debugReadLine();
                    Environment.Exit(-1);
                }
            }

            Console.WriteLine("TordaZa Profiler for .NET - Command line tool.");
            try
            {
                // With no arguments only the banner and help are printed, and the exit code is 0.
                if (args.Length == 0)
                {
                    printHelp();
                } else
                {
                    action = args[0].ToLower();
                    switch (action)
                    {
                        case "status":
                            printStatus();
                            break;
                        case "install":
                            // Environment.Exit ends the process, so the break after each such call
                            // is never reached.
                            Environment.Exit(installProfiler());
                            break;
                        case "uninstall":
                            Environment.Exit(uninstallProfiler());
                            break;
                        case "enable":
                            Environment.Exit(enableProfiling(args));
                            break;
                        case "disable":
                            Environment.Exit(disableProfiling());
                            break;
                        case "attach":
                            Environment.Exit(handleAttach(args, true));
                            break;
                        case "restart-iis":
                            Environment.Exit(restartIIS());
                            break;
                        case "system-info":
                            // Receives the full argument array, so any further arguments are left
                            // to SystemInfo.
                            SystemInfo.handleSystemInfo(args);
                            break;
                        case "guid":
                            printGUID();
                            break;
                        case "cleanup-non-existing-dlls":
                            Console.WriteLine("Option: " + action);
                            // Each cleanup option sets its static flag on SystemInfo before
                            // calling handleSystemInfoImpl; the flag has to be set first for the
                            // call to see it. The SilentWriter throws away the report text.
                            SystemInfo.ourShouldCleanupNonExistingDLLs = true;
                            SystemInfo.handleSystemInfoImpl(new SilentWriter());
                            break;
                        case "cleanup-eap-dlls":
                            Console.WriteLine("Option: " + action);
                            SystemInfo.ourShouldCleanupEAPDLLs = true;
                            SystemInfo.handleSystemInfoImpl(new SilentWriter());
                            break;
                        case "cleanup-c-work":
                            Console.WriteLine("Option: " + action);
                            SystemInfo.ourShouldCleanupCWork = true;
                            SystemInfo.handleSystemInfoImpl(new SilentWriter());
                            break;
                        case "cleanup-logs":
                            Console.WriteLine("Option: " + action);
                            SystemInfo.ourShouldCleanupLogs = true;
                            SystemInfo.handleSystemInfoImpl(new SilentWriter());
                            break;
                        case "cleanup":
                            Console.WriteLine("Option: " + action);
                            // 'cleanup' sets all four flags, so a single run does what the four
                            // separate cleanups do.
                            SystemInfo.ourShouldCleanupNonExistingDLLs = true;
                            SystemInfo.ourShouldCleanupEAPDLLs = true;
                            SystemInfo.ourShouldCleanupCWork = true;
                            SystemInfo.ourShouldCleanupLogs = true;
                            SystemInfo.handleSystemInfoImpl(new SilentWriter());
                            break;
                        default:
                            // Unknown options throw so they go through the same catch: an error
                            // message and exit code -1, without the help text.
                            throw new Exception("Invalid option " + args[0]);
                    }
                } 
            } catch (Exception e)
            {
                Utils.printError(e.Message);
                debugReadLine();
                Environment.Exit(-1);
            }
        }

        private static void printHelp()
        {
            // Lists the user commands only; the hidden options, system-info and the cleanup
            // commands are not shown.
            Console.WriteLine("Options:\r\n" +
                    "\r\n"+
                    "status\r\n"+
                    "  Print locally running applications and current profiler state.\r\n" +
                    "\r\n"+
                    "install\r\n"+
                    "  Register agent DLLs and install the monitoring server.\r\n" +
                    "  Run this command as administrator.\r\n" +
                    "\r\n"+
                    "uninstall\r\n"+
                    "  Disable profiling, unregister agent DLLs and uninstall monitoring server.\r\n" +
                    "  Run this command as administrator.\r\n" +
                    "\r\n"+
                    "enable [options]\r\n"+
                    "  Enable profiling of all .NET processes that will start on this machine.\r\n" +
                    "  Please find detailed description of the startup options at\r\n" +
                    "  http://www.tordaza.com/docs/dotnet/help/startup_options.jsp\r\n" +
                    "  Run this command as administrator.\r\n" +
                    "\r\n"+
                    "disable\r\n"+
                    "  Disable profiling of all .NET processes that will start on this machine.\r\n" +
                    "  Run this command as administrator.\r\n" +
                    "\r\n" +
                    "attach <PID>\r\n" +
                    "  Attach profiler agent to a local .NET process\r\n" +
                    "\r\n" +
                    "restart-iis\r\n" +
                    "  Restarts IIS. Use this command after 'enable' if you need to profile IIS.\r\n" +
                    "  Run this command as administrator.\r\n" +
                    "\r\n" +
                    "guid\r\n" +
                    "  Print the profiler GUID needed to manually enable profiling of a standalone application.\r\n"
                );
        }
    }
}
