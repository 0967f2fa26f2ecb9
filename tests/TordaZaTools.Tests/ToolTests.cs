using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace TordaZa.Tools.Tests {
    // Runs the built tool from its output folder, as a user does, each test with a fresh state folder and HOME
    public class ToolTests : IDisposable {
        private static readonly String ourToolDir = Path.GetFullPath(typeof(ToolTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ToolDir").Value);
        private static readonly String ourCWork = Path.Combine(ourToolDir, @"C:\work");
        private static readonly String ourWindir = Path.Combine(ourToolDir, "windows");
        private static readonly String ourRegsvr32 = Path.Combine(ourToolDir, @"windows\system32\regsvr32.exe");

        private readonly String myTempDir = Directory.CreateTempSubdirectory("tordaza-tools-test").FullName;
        private String myWindir = ourWindir;

        public void Dispose() {
            Directory.Delete(myTempDir, true);
            if (Directory.Exists(ourCWork))
                Directory.Delete(ourCWork, true);
        }

        private (int exitCode, String output) execute(String exePath, params String[] args) {
            ProcessStartInfo start = new ProcessStartInfo(exePath) { WorkingDirectory = ourToolDir, RedirectStandardOutput = true };
            foreach (String arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["windir"] = myWindir;
            start.Environment["TORDAZA_STUB_STATE"] = myTempDir;
            start.Environment["HOME"] = myTempDir;
            start.Environment["TERM"] = "xterm"; // a terminal's width, or the status table is cut short
            using (Process p = Process.Start(start)) {
                String output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        private (int exitCode, String output) tool(params String[] args) {
            return execute(Path.Combine(ourToolDir, "TordaZaTools"), args);
        }

        private static int count(String text, String part) {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        private static String tableRow(String status, int pid) {
            return status.Split('\n').FirstOrDefault(line => line.Contains("| " + pid + " "));
        }

        [Fact]
        public void helpListsTheOptions() {
            var (exitCode, output) = tool();
            Assert.Equal(0, exitCode);
            Assert.StartsWith("TordaZa Profiler for .NET - Command line tool.", output);
            Assert.Contains("Options:", output);
            Assert.Contains("attach <PID>", output);
        }

        [Fact]
        public void unknownOptionIsRefused() {
            var (exitCode, output) = tool("frobnicate");
            Assert.Equal(255, exitCode);
            Assert.Contains("Error: Invalid option frobnicate", output);
        }

        [Fact]
        public void statusListsThisTestProcessReadyForAttach() {
            var (exitCode, output) = tool("status");
            Assert.Equal(0, exitCode);
            Assert.Equal(2, count(output, "agent DLL is not registered"));
            Assert.Contains("Required version of the monitoring server is not installed.", output);
            Assert.Contains("Ready for attach", tableRow(output, Environment.ProcessId));
            Assert.Contains("Profiling of all processes that will start: disabled", output);
        }

        [Fact]
        public void attachToThisTestProcessShowsAgentAttachedWithPort() {
            var (exitCode, output) = tool("attach", Environment.ProcessId.ToString());
            Assert.Equal(0, exitCode);
            Assert.Contains("Attach succeeded.", output);
            String row = tableRow(tool("status").output, Environment.ProcessId);
            Assert.Contains("Agent attached", row);
            Assert.Contains("| 10001", row);
        }

        [Fact]
        public void attachRefusesAnInvalidPidAndANonDotNetProcess() {
            var (exitCode, output) = tool("attach", "abc");
            Assert.Equal(6, exitCode);
            Assert.Contains("Invalid PID: abc", output);

            using (Process sleep = Process.Start("sleep", "60")) {
                (exitCode, output) = tool("attach", sleep.Id.ToString());
                sleep.Kill();
                Assert.Equal(7, exitCode);
                Assert.Contains("Attach failed:\nProcess " + sleep.Id + " is not a .NET process", output);
            }
        }

        [Fact]
        public void administrativeCommandsRefuseANonRootUser() {
            var (exitCode, output) = execute("setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", Path.Combine(ourToolDir, "TordaZaTools"), "install");
            Assert.Equal(255, exitCode);
            Assert.Contains("This command requires administrative privileges.", output);
            Assert.Contains("agent DLL is not registered", tool("status").output);
        }

        [Fact]
        public void installRegistersBothDllsAndStartsTheMonitoringServer() {
            var (exitCode, output) = tool("install");
            Assert.Equal(0, exitCode);
            Assert.Equal(2, count(output, "Info: Trying to register DLL:"));
            Assert.Contains("Profiler agent has been registered.", output);
            String status = tool("status").output;
            Assert.Equal(2, count(status, "agent DLL is registered: " + ourToolDir));
            Assert.Contains("The monitoring server is running.", status);
        }

        [Fact]
        public void enableAndDisableTurnProfilingOnAndOff() {
            var (exitCode, output) = tool("enable", "bad option");
            Assert.Equal(3, exitCode);
            Assert.Contains("Invalid startup option: bad option", output);

            myWindir = ""; // no regsvr32 to register the agent with
            (exitCode, output) = tool("enable");
            Assert.Equal(4, exitCode);
            Assert.Contains("Profiler agent failed to register.", output);
            Assert.Contains("Profiling of all processes that will start: disabled", tool("status").output);
            myWindir = ourWindir;

            (exitCode, output) = tool("enable", "port=10001,sessionname=app");
            Assert.Equal(0, exitCode);
            Assert.Contains("Profiling has been enabled.", output);
            String status = tool("status").output;
            Assert.Contains("Profiling of all processes that will start: enabled", status);
            Assert.Contains("Profiler startup options: port=10001,sessionname=app", status);

            Assert.Contains("Profiling has been disabled.", tool("disable").output);
            Assert.Contains("Profiling of all processes that will start: disabled", tool("status").output);
            Assert.Contains("Nothing to do: profiling is not enabled.", tool("disable").output);
        }

        [Fact]
        public void uninstallDisablesProfilingAndUnregistersEverything() {
            tool("install");
            tool("enable");
            var (exitCode, output) = tool("uninstall");
            Assert.Equal(0, exitCode);
            Assert.Contains("Profiling has been disabled.", output);
            Assert.Contains("Profiler agent has been unregistered.", output);
            String status = tool("status").output;
            Assert.Equal(2, count(status, "agent DLL is not registered"));
            Assert.Contains("Required version of the monitoring server is not installed.", status);
            Assert.Contains("Profiling of all processes that will start: disabled", status);
        }

        [Fact]
        public void guidPrintsTheProfilerGuid() {
            var (exitCode, output) = tool("guid");
            Assert.Equal(0, exitCode);
            Assert.Matches(@"COR_PROFILER=\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}", output);
        }

        [Fact]
        public void restartIISRestartsOnlyAnInstalledIIS() {
            Assert.Contains("Nothing to do: IIS is not installed.", tool("restart-iis").output);
            File.WriteAllText(Path.Combine(myTempDir, "iis"), "stopped");
            var (exitCode, output) = tool("restart-iis");
            Assert.Equal(0, exitCode);
            Assert.Contains("IIS services have been restarted.", output);
            Assert.Equal("running", File.ReadAllText(Path.Combine(myTempDir, "iis")));
        }

        [Fact]
        public void systemInfoWritesTheFileAndRefusesASecondArgument() {
            String file = Path.Combine(myTempDir, "out.txt");
            tool("install");
            var (exitCode, output) = tool("system-info", file);
            Assert.Equal(0, exitCode);
            Assert.Contains("System information has been written to " + file, output);
            String info = File.ReadAllText(file);
            Assert.Contains("Profiler GUID: {", info);
            Assert.Contains("The monitoring server is running.", info);

            (exitCode, output) = tool("system-info", "a", "b");
            Assert.Equal(255, exitCode);
            Assert.Contains("Usage: system-info [file]", output);
        }

        // A log file under HOME and a file in C:\work, the folder of that name in the current folder
        private String makeCWorkAndLog() {
            Directory.CreateDirectory(ourCWork);
            File.WriteAllText(Path.Combine(ourCWork, "dump.txt"), "dump");
            String logs = Path.Combine(myTempDir, ".ynp", "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "agent.log"), "log");
            return logs;
        }

        [Fact]
        public void cleanupCWorkRemovesOnlyTheFolder() {
            String logs = makeCWorkAndLog();
            var (exitCode, output) = tool("cleanup-c-work");
            Assert.Equal(0, exitCode);
            Assert.Contains("Option: cleanup-c-work", output);
            Assert.Equal(1, count(output, "Info:"));
            Assert.False(Directory.Exists(ourCWork));
            Assert.Single(Directory.GetFiles(logs));
        }

        [Fact]
        public void cleanupLogsRemovesOnlyTheLogFiles() {
            String logs = makeCWorkAndLog();
            var (exitCode, output) = tool("cleanup-logs");
            Assert.Equal(0, exitCode);
            Assert.Contains("Info: Deleted log file " + Path.Combine(logs, "agent.log"), output);
            Assert.Empty(Directory.GetFiles(logs));
            Assert.True(Directory.Exists(ourCWork));
        }

        // Registers copies of the agent as a user would: a 32-bit one whose file is then deleted, and a 64-bit one of another build
        private (String missing, String otherBuild) registerCopies() {
            String missing = Path.Combine(myTempDir, "missing", "ynpagent.dll");
            String otherBuild = Path.Combine(myTempDir, "eap", "ynpagent.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(missing));
            Directory.CreateDirectory(Path.GetDirectoryName(otherBuild));
            File.Copy(Path.Combine(ourToolDir, "win32", "ynpagent.dll"), missing);
            File.Copy(Path.Combine(ourToolDir, "win64", "ynpagent.dll"), otherBuild);
            Assert.Equal(0, execute(ourRegsvr32, "/s", missing).exitCode);
            Assert.Equal(0, execute(ourRegsvr32, "/s", otherBuild).exitCode);
            File.Delete(missing);
            return (missing, otherBuild);
        }

        [Fact]
        public void cleanupDllsEachRemoveOnlyTheirKindOfRegistration() {
            var (missing, otherBuild) = registerCopies();
            String info = tool("system-info").output;
            Assert.Contains("32-bit registry: " + missing + " (file does not exist)", info);
            Assert.Contains("64-bit registry: " + otherBuild + " (not this installation's agent DLL)", info);

            String output = tool("cleanup-non-existing-dlls").output;
            Assert.Contains("Info: Removed " + missing + " from the 32-bit registry", output);
            Assert.DoesNotContain(otherBuild, output);
            Assert.Contains("64-bit registry: " + otherBuild, tool("system-info").output);

            output = tool("cleanup-eap-dlls").output;
            Assert.Contains("Info: Removed " + otherBuild + " from the 64-bit registry", output);
            Assert.Equal(2, count(tool("system-info").output, "registry: not registered"));
        }

        [Fact]
        public void cleanupDoesAllFourCleanups() {
            String logs = makeCWorkAndLog();
            registerCopies();
            var (exitCode, output) = tool("cleanup");
            Assert.Equal(0, exitCode);
            Assert.Contains("Option: cleanup", output);
            Assert.Equal(4, count(output, "Info:"));
            Assert.False(Directory.Exists(ourCWork));
            Assert.Empty(Directory.GetFiles(logs));
        }
    }
}
