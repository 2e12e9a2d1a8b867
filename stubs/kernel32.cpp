// Stand-in for the three kernel32 calls that helper.exe makes (SetDllDirectory, LoadLibrary,
// GetProcAddress), so that it runs under Mono on Linux. helper.exe.config maps kernel32.dll here.
#include <dlfcn.h>
#include <string>

static std::string dllDirectory;

extern "C" int SetDllDirectory(const char* path)
{
    dllDirectory = path ? path : "";
    for (char& c : dllDirectory)
        if (c == '\\') c = '/';
    return 1;
}

// "steamclient64.dll" is looked up as "libsteamclient64.so", first in the folder given to
// SetDllDirectory, then on the default search path.
extern "C" void* LoadLibrary(const char* fileName)
{
    std::string name = fileName;
    if (name.size() > 4 && name.compare(name.size() - 4, 4, ".dll") == 0)
        name.resize(name.size() - 4);
    name = "lib" + name + ".so";
    void* handle = dllDirectory.empty() ? nullptr : dlopen((dllDirectory + "/" + name).c_str(), RTLD_NOW);
    return handle ? handle : dlopen(name.c_str(), RTLD_NOW);
}

extern "C" void* GetProcAddress(void* module, const char* procName)
{
    return dlsym(module, procName);
}
