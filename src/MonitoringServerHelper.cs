using System;
using System.IO;

namespace TordaZa.Tools {
    internal static class MonitoringServerHelper {
        private const String PATH_TO_MONITORING_SERVER = "MonitoringServer.exe";
        public const String STATE_RUNNING = "The monitoring server is running.";
        public const String NOT_RUNNING = "The monitoring server is not running.";
        public const String NOT_INSTALLED = "Required version of the monitoring server is not installed.";

        public static String getMonitoringServerStateSafe() {
            try {
                String path = Path.GetFullPath(PATH_TO_MONITORING_SERVER);
                if (!File.Exists(path))
                    return path + ": file does not exist";
            } catch {
                return PATH_TO_MONITORING_SERVER + ": access error";
            }
            try {
                return getMonitoringServerState();
            } catch (Exception e) {
                return e.Message;
            }
        }

        public static String getMonitoringServerState() {
            String monitoringServer = Path.GetFullPath(PATH_TO_MONITORING_SERVER);
            String output;
            int exitCode = Utils.execute(monitoringServer, new [] { "state" }, null, out output);
            switch (exitCode) {
                case 0:
                    return STATE_RUNNING;
                case 101:
                    return NOT_RUNNING;
                case 102:
                    return NOT_INSTALLED;
                default:
                    throw new Exception("Failed to run " + monitoringServer + "\nUnexpected exit code: " + exitCode);
            }
        }

        public static void showWarningIfNecessary() {
            String state = getMonitoringServerState();
            if (state == STATE_RUNNING)
                return;
            if (state == NOT_RUNNING) {
                String warn = "Service 'TordaZa Monitoring Server' is not running.\nIt is possible to profile application without it,\nbut some telemetry information will not be available.";
                Utils.printWarning(warn);
            } else if (state == NOT_INSTALLED) {
                String warn = "Service 'TordaZa Monitoring Server' is not installed.\nIt is possible to profile application without it,\nbut some telemetry information will not be available.";
                Utils.printWarning(warn);
            }
        }

        public static void ensureMonitoringServerIsRunning() {
            try {
                String mss = getMonitoringServerState();
                if (mss == STATE_RUNNING)
                    return;
                if (mss == NOT_RUNNING)
                    execMonitoringServerCommand("start");
                else if (mss == NOT_INSTALLED)
                    execMonitoringServerCommand("install");
            } catch (Exception e) {
                Utils.printWarning("Can't run monitoring server: " + e.Message);
            }

            try {
                showWarningIfNecessary();
            } catch {
            }
        }

        private static void execMonitoringServerCommand(String commandLineOption) {
            Utils.ensureIsAdministrator();
            String monitoringServer = Path.GetFullPath(PATH_TO_MONITORING_SERVER);
            String output;
            int exitCode = Utils.execute(monitoringServer, new [] { commandLineOption }, null, out output);
            if (exitCode != 0)
                throw new Exception("Failed to run " + monitoringServer + "\nUnexpected exit code: " + exitCode);
        }

        public static void uninstallMonitoringServer() {
            execMonitoringServerCommand("uninstall");
        }
    }
}
