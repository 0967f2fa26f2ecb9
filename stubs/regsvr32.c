/* Stand-in for Windows' regsvr32, for running TordaZaTools on Linux: `regsvr32 [/u] [/s] <dll>`
 * loads the library and calls its DllRegisterServer, or DllUnregisterServer with /u. It exits 0
 * when that returns 0, else with a non-zero code and the reason on standard output. The build lays
 * it out as windows\system32\regsvr32.exe and windows\syswow64\regsvr32.exe. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

int main(int argc, char **argv) {
    const char *dllPath = NULL, *entryPoint = "DllRegisterServer";
    int i, result;
    for (i = 1; i < argc; i++) {
        if (strcmp(argv[i], "/u") == 0)
            entryPoint = "DllUnregisterServer";
        else if (strcmp(argv[i], "/s") != 0)
            dllPath = argv[i];
    }
    if (!dllPath) {
        printf("Usage: regsvr32 [/u] [/s] <dll>\n");
        return 1;
    }
    void *dll = dlopen(dllPath, RTLD_NOW);
    if (!dll) {
        printf("The module \"%s\" failed to load: %s\n", dllPath, dlerror());
        return 3;
    }
    int (*entry)(void) = (int (*)(void)) dlsym(dll, entryPoint);
    if (!entry) {
        printf("The entry-point %s was not found in \"%s\"\n", entryPoint, dllPath);
        return 4;
    }
    if ((result = entry()) != 0) {
        printf("The call to %s in \"%s\" failed with error code 0x%08x\n", entryPoint, dllPath, result);
        return 5;
    }
    return 0;
}
