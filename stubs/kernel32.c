/* Stand-in for the two kernel32.dll calls that NativeMethods makes, for machines without Windows.
   LoadLibrary and FreeLibrary do the real work over dlopen and dlclose. Mono is pointed here by
   the dllmap in BelneLia.AspenUFS.dll.config. */
#include <dlfcn.h>

void *LoadLibrary(const char *dllToLoad)
{
    return dlopen(dllToLoad, RTLD_NOW);
}

int FreeLibrary(void *hModule)
{
    return hModule != 0 && dlclose(hModule) == 0;
}
