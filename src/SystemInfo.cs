using System;
using System.IO;

namespace TordaZa.Tools {
    internal static class SystemInfo {
        private const String C_WORK_PATH = @"C:\work";

        public static bool ourShouldCleanupNonExistingDLLs, ourShouldCleanupEAPDLLs, ourShouldCleanupCWork, ourShouldCleanupLogs;

        public static void handleSystemInfo(String[] args) {
            if (args.Length > 2)
                throw new Exception("Invalid command line\nUsage: system-info [file]");
            if (args.Length == 1) {
                using (Writer writer = new ConsoleWriter())
                    handleSystemInfoImpl(writer);
                return;
            }
            String path = Path.GetFullPath(args[1]);
            using (Writer writer = new FileWriter(path))
                handleSystemInfoImpl(writer);
            Console.WriteLine("System information has been written to " + path);
        }

        public static void handleSystemInfoImpl(Writer writer) {
            writeSection(writer, "Machine:", () => {
                writer.writeLine(2, "OS version: " + Environment.OSVersion);
                writer.writeLine(2, "64-bit machine: " + CLRNatives.is64BitMachine());
                writer.writeLine(2, "Administrator: " + CLRNatives.isAdministrator());
            });
            writeSection(writer, "Profiler agent:", () => {
                writer.writeLine(2, CLRNatives.getAgentDllStatusSafe(false));
                if (CLRNatives.is64BitMachine())
                    writer.writeLine(2, CLRNatives.getAgentDllStatusSafe(true));
                writer.writeLine(2, "Profiler GUID: " + CLRNatives.GUID);
            });
            writeSection(writer, "Registered agent DLLs:", () => {
                writeRegisteredDll(writer, false);
                if (CLRNatives.is64BitMachine())
                    writeRegisteredDll(writer, true);
            });
            writeSection(writer, "Profiling:", () => {
                writer.writeLine(2, "Profiling of all processes that will start: " + (CLRProfilingControls.isProfilingEnabled() ? "enabled" : "disabled"));
                writer.writeLine(2, "Profiler startup options: " + CLRProfilingControls.getStartupOptions());
                writer.writeLine(2, "Silverlight can be profiled: " + CLRProfilingControls.canProfileSilverlight());
                foreach (String name in new [] { CLRProfilingControls.COR_ENABLE_PROFILING, CLRProfilingControls.COR_PROFILER, "YNP_STARTUP_OPTIONS" })
                    writer.writeLine(2, name + "=" + Environment.GetEnvironmentVariable(name));
            });
            writeSection(writer, "Monitoring server:", () => {
                writer.writeLine(2, MonitoringServerHelper.getMonitoringServerStateSafe());
            });
            writeSection(writer, "IIS:", () => {
                if (!CLRNatives.isIISInstalled())
                    writer.writeLine(2, "not installed");
                else
                    writer.writeLine(2, CLRNatives.isIISRunning() ? "installed, running" : "installed, not running");
            });
            writeSection(writer, C_WORK_PATH + ":", () => {
                if (writeFiles(writer, C_WORK_PATH) && ourShouldCleanupCWork) {
                    Directory.Delete(C_WORK_PATH, true);
                    Utils.printInfo("Deleted folder " + Path.GetFullPath(C_WORK_PATH));
                }
            });
            String logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ynp", "logs");
            writeSection(writer, "Profiler logs " + logsPath + ":", () => {
                if (writeFiles(writer, logsPath) && ourShouldCleanupLogs) {
                    foreach (String file in Directory.GetFiles(logsPath, "*", SearchOption.AllDirectories)) {
                        File.Delete(file);
                        Utils.printInfo("Deleted log file " + file);
                    }
                }
            });
        }

        private static void writeSection(Writer writer, String title, Action section) {
            writer.writeLine(title);
            try {
                section();
            } catch (Exception e) {
                writer.writeError(e);
            }
            writer.writeLine();
        }

        private static void writeRegisteredDll(Writer writer, bool is64BitMode) {
            String keyPath = @"CLSID\" + CLRNatives.GUID + @"\InprocServer32";
            String view = is64BitMode ? "64-bit registry" : "32-bit registry";
            String path = CLRNatives.getRegistryStringValue(CLRNatives.HKEY.CLASSES_ROOT, keyPath, "", is64BitMode);
            if (String.IsNullOrEmpty(path)) {
                writer.writeLine(2, view + ": not registered");
                return;
            }
            bool exists = File.Exists(path);
            bool isOwnAgent = exists && String.Equals(Path.GetFullPath(path), CLRNatives.getAgentPath(is64BitMode), StringComparison.OrdinalIgnoreCase);
            writer.writeLine(2, view + ": " + path + (!exists ? " (file does not exist)" : isOwnAgent ? "" : " (not this installation's agent DLL)"));
            if (!exists ? ourShouldCleanupNonExistingDLLs : !isOwnAgent && ourShouldCleanupEAPDLLs) {
                CLRNatives.setWinRegStringValue(@"SOFTWARE\Classes\" + keyPath, "", "", is64BitMode);
                Utils.printInfo("Removed " + path + " from the " + view);
            }
        }

        // Writes the folder's files with their sizes; returns whether the folder exists
        private static bool writeFiles(Writer writer, String path) {
            if (!Directory.Exists(path)) {
                writer.writeLine(2, "does not exist");
                return false;
            }
            foreach (String file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                writer.writeLine(2, file + ": " + new FileInfo(file).Length + " bytes");
            return true;
        }
    }
}
