using System;
using System.IO;

namespace TordaZa.Tools {
    using System.Runtime.InteropServices;

    internal static class CLRNatives {
        private const String PATH_TO_64_BIT_DLL = @"win64/ynpagent.dll";
        private const String PATH_TO_32_BIT_DLL = @"win32/ynpagent.dll";
        
        #if X64
        private const String PATH_TO_DLL = @"win64/ynpagent.dll";
        #else
        private const String PATH_TO_DLL = @"win32/ynpagent.dll";
        #endif

        public static String getAgentPath(bool is64BitDll) {
            return Path.GetFullPath(is64BitDll ? PATH_TO_64_BIT_DLL : PATH_TO_32_BIT_DLL);
        }

        public static String getAgentDllStatusSafe(bool is64BitDll) {
            String pathDesc = is64BitDll ? PATH_TO_64_BIT_DLL : PATH_TO_32_BIT_DLL;
            try {
                String agentFilePath = getAgentPath(is64BitDll);
                String bitnessStr = is64BitDll ? "64-bit" : "32-bit";
                String registrationStatus = isDllRegistered(agentFilePath, is64BitDll) ? "is registered" : "is not registered";
                return bitnessStr + " agent DLL " + registrationStatus + ": " + agentFilePath;
            } catch {
                return pathDesc + ": access error";
            }
        }

        #region natives impl
        [DllImport(PATH_TO_DLL)]
        private static extern void deleteString(IntPtr stringPtr);

        public enum HKEY {
            CLASSES_ROOT = 1,
            CURRENT_USER = 2,
            LOCAL_MACHINE = 3
        }

        [DllImport(PATH_TO_DLL, EntryPoint = "getWinRegStringValue", CharSet = CharSet.Unicode)]
        private static extern IntPtr getWinRegStringValue(int hKey, String keyPath, String name, bool is64BitMode);

        [DllImport(PATH_TO_DLL, EntryPoint = "getWinRegIntValue", CharSet = CharSet.Unicode)]
        public static extern int getWinRegIntValue(String keyPath, String name, bool is64BitMode);

        [DllImport(PATH_TO_DLL, EntryPoint = "createWinRegKey", CharSet = CharSet.Unicode)]
        public static extern int createWinRegKey(String keyPath, bool is64BitMode);

        [DllImport(PATH_TO_DLL, EntryPoint = "setWinRegStringValue", CharSet = CharSet.Unicode)]
        public static extern void setWinRegStringValue(String keyPath, String name, String value, bool is64BitMode);

        [DllImport(PATH_TO_DLL, EntryPoint = "setWinRegIntValue", CharSet = CharSet.Unicode)]
        public static extern void setWinRegIntValue(String keyPath, String name, int value, bool is64BitMode);
        
        [DllImport(PATH_TO_DLL, EntryPoint = "fillMarked")]
        private static extern int fillMarked(int typeMask, int[] triples, int length);

        [DllImport(PATH_TO_DLL, EntryPoint = "getSessionNameImpl")]
        private static extern IntPtr getSessionNameImpl(int pid);

        [DllImport(PATH_TO_DLL, EntryPoint = "getManagedProcessesImpl")]
        private static extern IntPtr getManagedProcessesImpl();

        [DllImport(PATH_TO_DLL, EntryPoint = "attachImpl")]
        private static extern IntPtr attachImpl(int pid);

        [DllImport(PATH_TO_DLL, EntryPoint = "getProcessOwnerImpl")]
        private static extern IntPtr getProcessOwnerImpl(int pid);

        [DllImport(PATH_TO_DLL, EntryPoint = "validateStartupOptionsImpl", CharSet = CharSet.Unicode)]
        private static extern IntPtr validateStartupOptionsImpl(String options);

        [DllImport(PATH_TO_DLL, EntryPoint = "getProfilerGUID")]
        private static extern IntPtr getProfilerGUID();

        [DllImport(PATH_TO_DLL, EntryPoint = "isDllRegistered", CharSet = CharSet.Unicode)]
        public static extern bool isDllRegistered(String dllPath, bool is64BitMode);

        [DllImport(PATH_TO_DLL, EntryPoint = "is64BitMachineCLR")]
        private static extern bool is64BitMachineCLR();

        [DllImport(PATH_TO_DLL, EntryPoint = "startIIS")]
        public static extern bool startIIS();

        [DllImport(PATH_TO_DLL, EntryPoint = "stopIIS")]
        public static extern bool stopIIS();

        [DllImport(PATH_TO_DLL, EntryPoint = "isIISRunning")]
        public static extern bool isIISRunning();

        [DllImport(PATH_TO_DLL, EntryPoint = "isIISInstalled")]
        public static extern bool isIISInstalled();

        [DllImport(PATH_TO_DLL, EntryPoint = "isAdministrator")]
        public static extern bool isAdministrator();

        [DllImport(PATH_TO_DLL, EntryPoint = "getProcessType")]
        public static extern int getProcessType(int pid);
        #endregion

        private static String toString(IntPtr stringPtr) {
            try {
                return stringPtr == IntPtr.Zero ? null : Marshal.PtrToStringUni(stringPtr);
            } finally {
                if (stringPtr != IntPtr.Zero)
                    deleteString(stringPtr);
            }
        }

        #region util methods
        public static String getRegistryStringValue(HKEY hKey, String keyPath, String name, bool is64BitMode) {
            return toString(getWinRegStringValue((int) hKey, keyPath, name, is64BitMode));
        }

        public static void setRegistryStringValue(String keyPath, String name, String value) {
            ensureKeyExists(keyPath);
            setWinRegStringValue(keyPath, name, value, true);
            setWinRegStringValue(keyPath, name, value, false);
        }

        public static void setRegistryIntValue(String keyPath, String name, int value) {
            ensureKeyExists(keyPath);
            setWinRegIntValue(keyPath, name, value, true);
            setWinRegIntValue(keyPath, name, value, false);
        }

        private static void ensureKeyExists(String keyPath) {
            if (@"SOFTWARE\YNP" != keyPath)
                return;
            createWinRegKey(keyPath, true);
            createWinRegKey(keyPath, false);
        }

        public static int[] fillMarked(int typeMask) {
            int cnt = fillMarked(typeMask, null, 0);
            if (cnt < 0)
                return null;
            int[] arr = new int[cnt];
            if (cnt == 0)
                return arr;
            int length = fillMarked(typeMask, arr, arr.Length);
            if (length < 0)
                return null;
            int[] res = new int[length];
            Array.Copy(arr, res, length);
            return res;
        }
        
        public static String getSessionName(int pid) {
            return toString(getSessionNameImpl(pid));
        }
        
        public static String getManagedProcesses() {
            return toString(getManagedProcessesImpl());
        }
        
        public static String attach(int pid) {
            return toString(attachImpl(pid));
        }

        public static String getProcessOwner(int pid) {
            return toString(getProcessOwnerImpl(pid)) ?? "<unknown>";
        }
        
        public static String validateStartupOptions(String options) {
            return toString(validateStartupOptionsImpl(options));
        }

        public static String GUID {
            get { return Marshal.PtrToStringAnsi(getProfilerGUID()); }
        }

        public static bool is64BitMachine() {
            return is64BitMachineCLR();
        }
        #endregion
    }
}
