/*
 * Holds the per-process record that status reporting collects, a helper that runs a child process
 * and captures its standard output, and the console table that shows the records. The table code
 * builds five column lists whose first element is the header, measures each column, and shrinks
 * the widths in proportion when the table is wider than the console. It then pads or cuts every
 * cell to its column width. ApplicationStatus supplies the status texts that are stored in entries
 * and compared by Entry's predicates.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Management;

namespace TordaZa.Tools
{
    /// <summary>
    /// Mutable record for one process: Status and SessionName are changed in place when marker data
    /// arrives, and Port stays 0 until a marker sets it.
    /// </summary>
    class Entry
    {
        public int PID { get; private set; }
        
        public string SessionName { get; set; }
        
        public string Status { get; set; }
        
        public int Port { get; set; }

        public Entry(int pid, string applicationStatus, string sessionName)
        {
            PID = pid;
            SessionName = sessionName;
            Status = applicationStatus;
        }

        /// <summary>
        /// String.Equals here is an ordinal comparison with the status constants that the runtime
        /// scans assign.
        /// </summary>
        public bool isAttachable()
        {
            return Status.Equals(ApplicationStatus.WITHOUT_AGENT_ATTACHABLE_32BIT) || 
                   Status.Equals(ApplicationStatus.WITHOUT_AGENT_ATTACHABLE_64BIT);
        }

        private bool isWithAgent()
        {
            return Status.Equals(ApplicationStatus.AGENT_UNKNOWN) ||
                Status.Equals(ApplicationStatus.AGENT_LOADED_ON_START) || 
                Status.Equals(ApplicationStatus.AGENT_ATTACHED);
        }
    }

    static class Utils
    {
        /// <summary>
        /// On a 32-bit machine every process is reported as 32 without a native query; otherwise
        /// the native value is returned unchanged, and the table labels only 32 and 64.
        /// </summary>
        private static int getProcessType(int pid)
        {
            if (!CLRNatives.is64BitMachine() /* This is a 32-bit machine - return 32 */)
            {
                return 32;
            } else {
                return CLRNatives.getProcessType(pid);
            }
        }

        /// <summary>
        /// Each argument is added separately through ArgumentList, so values containing spaces need
        /// no quoting. envPairs is a flat name/value array, for example {"A","1","B","2"} sets A=1
        /// and B=2. Its length must be even, and a name already present in the inherited
        /// environment makes Add throw. Start failures throw to the caller.
        /// </summary>
        public static int execute(String exePath, String[] arguments, String[] envPairs, out string output)
        {
            Process p = new Process();
            p.StartInfo.FileName = exePath;
            if (arguments != null) {
                foreach (String argument in arguments) {
                    p.StartInfo.ArgumentList.Add(argument);
                }
            }
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            if (envPairs != null) {
                for (int i = 0; i < envPairs.Length; i += 2) {
                    p.StartInfo.EnvironmentVariables.Add(envPairs[i], envPairs[i+1]);
                }
            }
            p.Start();
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe cannot block while this process waits; standard error is not redirected.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        /// <summary>
        /// Returns 0 for an empty list; here every list holds at least its header.
        /// </summary>
        private static int maxWidth(List<String> values)
        {
            int result = 0;
            foreach (String str in values)
            {
                result = Math.Max(result, str.Length);
            }
            return result;
        }

        public static void printLocalApplicationsTable(Entry[] entries)
        {
            // Element 0 of each list is the header. The spaces around each cell act as margins
            // next to the '|' separators.
            List<String> names = new List<string>(new string[] { "Name    " });
            List<String> pids = new List<string>(new string[] { " PID " });
            List<String> statuses = new List<string>(new string[] { " Profiler Status " });
            List<String> ports = new List<string>(new string[] { " Port " });
            List<String> users = new List<string>(new string[] { " User " });
            foreach (Entry entry in entries)
            {
                String pidStr = " " + entry.PID;
                int processType = getProcessType(entry.PID);
                if (processType == 32)
                {
                    pidStr += " 32-bit";
                } else
                {
                    if (processType == 64)
                    {
                        pidStr += " 64-bit";
                    }
                }
                pidStr += " ";
                names.Add(entry.SessionName + " ");
                ports.Add( entry.Port > 0 ? " " + entry.Port + " " : "");
                pids.Add(pidStr);
                statuses.Add(" " + entry.Status + " ");
                users.Add(" " + CLRNatives.getProcessOwner(entry.PID) + " ");
            }
            int nameWidth = maxWidth(names);
            int statusWidth = maxWidth(statuses);
            int pidWidth = maxWidth(pids);
            int portWidth = maxWidth(ports);
            int userWidth = maxWidth(users);
            // Names are capped at 25 characters, and longer names are cut by fit.
            nameWidth = nameWidth > 25 ? 25 : nameWidth;
            int total = nameWidth + pidWidth + statusWidth + userWidth;
            bool shouldTrim = false;
            int summary = total + portWidth + 5;
            // Example: name 25, pid 14, status 23, user 10 and port 7 give a total of 72 and a
            // summary of 84, so an 80-column console triggers shrinking with dt = 80 - 7 - 5 = 68.
            if (summary > Console.WindowWidth)
            {
                int dt = Console.WindowWidth - portWidth - 5;
                if (dt > "Name     Profiler Status  PID  User ".Length)
                {
                    // Each width is scaled by dt/total and truncated, and user takes the remainder
                    // so the four add up to exactly dt. In the example dt 68 exceeds the
                    // 36-character header text, giving name 23, pid 13, status 21 and user 11,
                    // while port keeps 7.
                    nameWidth = (int)((float)nameWidth / total * dt);
                    pidWidth = (int)((float)pidWidth / total * dt);
                    statusWidth = (int)((float)statusWidth / total * dt);
                    userWidth = dt - nameWidth - pidWidth - statusWidth;
                } else
                {
                    // When dt is not larger than that header text, the four columns fall back to
                    // header-sized widths.
                    nameWidth = "Name".Length;
                    pidWidth = "PID ".Length;
                    statusWidth = "Profiler".Length;
                    userWidth = "User".Length;
                }
                // Trimming drops the margin spaces of cells so that more text fits in a shrunk
                // column.
                shouldTrim = true;
            }
            // Display order is name, PID, user, status, port, which differs from the measuring
            // order; this array and the row array must keep the same order.
            String[] indent = new String[] { Utils.indent(nameWidth), Utils.indent(pidWidth), Utils.indent(userWidth), Utils.indent(statusWidth), Utils.indent(portWidth) };

            String indentLine = String.Format("{0}+{1}+{2}+{3}+{4}", indent);
            String format = "{0}|{1}|{2}|{3}|{4}";
            Console.WriteLine();
            for (int i = 0; i < names.Count; ++i)
            {
                String nameColumn = fit(names[i], nameWidth, shouldTrim);
                String pidColumn = fit(pids[i], pidWidth, shouldTrim);
                String statusColumn = fit(statuses[i], statusWidth, shouldTrim);
                String portColumn = fit(ports[i], portWidth, shouldTrim);
                String userColumn = fit(users[i], userWidth, shouldTrim);
                Console.WriteLine(String.Format(format, new String[] { nameColumn, pidColumn, userColumn, statusColumn, portColumn}));
                if (i == 0)
                {
                    // The dash line with '+' at the separators is printed once, right after the
                    // header row.
                    Console.WriteLine(indentLine);
                }
            }
        }

        private static String fit(String str, int count, bool trim)
        {
            // Pads and then cuts, so every cell has exactly count characters. For example
            // fit("abc", 5, false) gives "abc  " and fit(" long name ", 4, true) gives "long".
            return (trim ? str.Trim() : str).PadRight(count, ' ').Substring(0, count);
        }

        private static String indent(int count)
        {
            return String.Empty.PadRight(count, '-');
        }

        public static void printInfo(String message)
        {
            Console.Write("Info: ");
            Console.WriteLine(message);
        }

        public static void printError(String message)
        {
            Console.Write("Error: ");
            Console.WriteLine(message);
        }

        public static void printWarning(String message)
        {
            Console.Write("Warning: ");
            Console.WriteLine(message);
        }

        /// <summary>
        /// Throws instead of returning false, so an action stops at its first privileged step;
        /// Main's catch prints the message and exits with -1.
        /// </summary>
        public static void ensureIsAdministrator()
        {
            if (!CLRNatives.isAdministrator())
            {
                throw new Exception("This command requires administrative privileges.\nYou may want to run the command line tool from a Windows command prompt started as administrator.");
            }
        }
    }

    /// <summary>
    /// Texts shown in the table's Profiler Status column; entries store these exact strings, and
    /// Entry's predicates compare against them.
    /// </summary>
    internal static class ApplicationStatus
    {
        public const String WITHOUT_AGENT_ATTACHABLE_32BIT = "Ready for attach";
        public const String WITHOUT_AGENT_ATTACHABLE_64BIT = "Ready for attach";
        public const String WITHOUT_AGENT = "Started without profiler";
        public const String AGENT_LOADED_ON_START = "Agent loaded on start";
        public const String AGENT_ATTACHED = "Agent attached";
        public const String AGENT_UNKNOWN = "Agent loaded (old profiler version)";
    }
}
