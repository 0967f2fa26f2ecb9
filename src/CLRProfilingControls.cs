using System;

namespace TordaZa.Tools {
    internal static class CLRProfilingControls {
        public const string NET_FRAMEWORK_KEY_PATH = @"SOFTWARE\Microsoft\.NETFramework";
        public const string COR_ENABLE_PROFILING = "COR_ENABLE_PROFILING";
        public const string COR_PROFILER = "COR_PROFILER";
        public const string YNP_KEY_PATH = @"SOFTWARE\YNP";

        public static void disableProfiling() {
            CLRNatives.setRegistryIntValue(NET_FRAMEWORK_KEY_PATH, COR_ENABLE_PROFILING, 0);
            if (canProfileSilverlight())
                CLRNatives.setRegistryIntValue(NET_FRAMEWORK_KEY_PATH, "CORECLR_ENABLE_PROFILING", 0);
            if (isProfilingEnabled())
                throw new Exception("Cannot disable profiling. Reason: no access to registry.");
        }

        public static void enableProfiling(String options) {
            CLRNatives.setRegistryIntValue(NET_FRAMEWORK_KEY_PATH, COR_ENABLE_PROFILING, 1);
            CLRNatives.setRegistryStringValue(NET_FRAMEWORK_KEY_PATH, COR_PROFILER, CLRNatives.GUID);
            if (canProfileSilverlight()) {
                CLRNatives.setRegistryIntValue(NET_FRAMEWORK_KEY_PATH, "CORECLR_ENABLE_PROFILING", 1);
                CLRNatives.setRegistryStringValue(NET_FRAMEWORK_KEY_PATH, "CORECLR_PROFILER", CLRNatives.GUID);
            }     
            if (!isProfilingEnabled())
                throw new Exception("Cannot enable profiling. Reason: no access to registry.");
            CLRNatives.setRegistryStringValue(YNP_KEY_PATH, "STARTUP_OPTIONS", options);
        }

        public static String getStartupOptions() {
            return CLRNatives.getRegistryStringValue(CLRNatives.HKEY.LOCAL_MACHINE, YNP_KEY_PATH, "STARTUP_OPTIONS", false);
        }

        public static bool isProfilingEnabled() {
            return
                CLRNatives.getWinRegIntValue(NET_FRAMEWORK_KEY_PATH, COR_ENABLE_PROFILING, false) == 1
                && CLRNatives.GUID == CLRNatives.getRegistryStringValue(CLRNatives.HKEY.LOCAL_MACHINE, NET_FRAMEWORK_KEY_PATH, COR_PROFILER, false);
        }

        public static bool canProfileSilverlight() {
            String debugVersionStr = CLRNatives.getRegistryStringValue(CLRNatives.HKEY.LOCAL_MACHINE, @"software\microsoft\silverlight\Components\Debugging", "Version", false);
            if (String.IsNullOrEmpty(debugVersionStr))
                return false;
            String version = CLRNatives.getRegistryStringValue(CLRNatives.HKEY.LOCAL_MACHINE, @"software\microsoft\silverlight", "Version", false);
            if (String.IsNullOrEmpty(version))
                return false;
            return version[0] >= '4' && version == debugVersionStr;
        }

        private static bool regsvr32(bool is64BitDll, bool shouldRegister) {
            String agentFilePath = CLRNatives.getAgentPath(is64BitDll);
            if (CLRNatives.isDllRegistered(agentFilePath, is64BitDll) == shouldRegister)
                return true;
            String dir = Environment.GetEnvironmentVariable("windir");
            if (String.IsNullOrEmpty(dir))
                return false;
            String regsvr32 = dir + ((CLRNatives.is64BitMachine() && !is64BitDll) ? @"\syswow64\regsvr32.exe" : @"\system32\regsvr32.exe");
            String optionsString = shouldRegister ? "/s" : "/u /s";
            Utils.printInfo((shouldRegister ? "Trying to register DLL:" : "Trying to unregister DLL:") + " \"" + regsvr32 + "\" " + optionsString + " \"" + agentFilePath + "\"");
            String output;
            String[] options = shouldRegister ? new String[] { "/s", agentFilePath } : new String[] { "/u", "/s", agentFilePath };
            int exitCode = Utils.execute(regsvr32, options, null, out output);
            if (exitCode != 0)
                Console.WriteLine(output);
            return CLRNatives.isDllRegistered(agentFilePath, is64BitDll) == shouldRegister;
        }

        public static bool ensureAgentRegistered() {
            return regsvr32(false, true) && (!CLRNatives.is64BitMachine() || regsvr32(true, true));
        }

        public static bool ensureAgentUnregistered() {
            return regsvr32(false, false) && (!CLRNatives.is64BitMachine() || regsvr32(true, false));
        }
    }
}
