/* Stand-in for Windows' loader calls (kernel32's LoadLibrary, GetProcAddress and FreeLibrary)
 * over dlopen, dlsym and dlclose. Preloaded with LD_PRELOAD, where Mono finds them for kernel32.dll. */
#include <dlfcn.h>

void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }
