// Stand-in for the Steam client library (libsteamclient64.so), so that helper.exe runs with no
// Steam client. It holds only what helper.exe calls. Its state is a folder named by the
// environment variable STEAM_STUB_STATE with one file per app id, <appId>.txt, and one line per
// achievement that game defines: "<id> <unlock time>", where 0 means locked. The app id is the
// SteamAppId that helper.exe sets. A folder that is unset or missing stands for no user connected.
#include <sys/stat.h>
#include <cstdint>
#include <cstdlib>
#include <ctime>
#include <deque>
#include <fstream>
#include <map>
#include <string>
#include <utility>
#include <vector>

struct CallbackMsg
{
    int32_t user;
    int32_t callback;
    void* param;
    int32_t paramSize;
};

struct UserStats
{
    void** vtable;
    int pipe;
};

enum { StatsReceived = 1, StatsStored = 2 };

static std::map<int, std::deque<CallbackMsg>> callbacks;
static std::vector<std::pair<std::string, uint32_t>> achievements;
static int lastPipe;

static std::string StateFile()
{
    const char* appId = getenv("SteamAppId");
    return std::string(getenv("STEAM_STUB_STATE")) + "/" + (appId ? appId : "") + ".txt";
}

static void Queue(int pipe, int callback)
{
    callbacks[pipe].push_back(CallbackMsg{1, callback, nullptr, 0});
}

static std::pair<std::string, uint32_t>* Find(const char* name)
{
    for (auto& achievement : achievements)
        if (achievement.first == name) return &achievement;
    return nullptr;
}

static uint64_t RequestCurrentStats(UserStats* self)
{
    achievements.clear();
    std::ifstream file(StateFile());
    std::string name;
    uint32_t unlockTime;
    while (file >> name >> unlockTime)
        achievements.emplace_back(name, unlockTime);
    Queue(self->pipe, StatsReceived);
    return 1;
}

static int GetAchievementAndUnlockTime(UserStats*, const char* name, int* achieved, uint32_t* unlockTime)
{
    auto achievement = Find(name);
    if (!achievement) return 0;
    *achieved = achievement->second != 0;
    *unlockTime = achievement->second;
    return 1;
}

static int GetAchievement(UserStats* self, const char* name, int* achieved)
{
    uint32_t unlockTime;
    return GetAchievementAndUnlockTime(self, name, achieved, &unlockTime);
}

static int SetAchievement(UserStats*, const char* name)
{
    auto achievement = Find(name);
    if (!achievement) return 0;
    if (achievement->second == 0) achievement->second = (uint32_t)time(nullptr);
    return 1;
}

static int ClearAchievement(UserStats*, const char* name)
{
    auto achievement = Find(name);
    if (!achievement) return 0;
    achievement->second = 0;
    return 1;
}

static int StoreStats(UserStats* self)
{
    std::ofstream file(StateFile());
    for (auto& achievement : achievements)
        file << achievement.first << ' ' << achievement.second << '\n';
    Queue(self->pipe, StatsStored);
    return 1;
}

static void* userStatsVTable[] = {
    (void*)RequestCurrentStats, nullptr, nullptr, nullptr, nullptr, nullptr,
    (void*)GetAchievement, (void*)SetAchievement, (void*)ClearAchievement,
    (void*)GetAchievementAndUnlockTime, (void*)StoreStats,
};

static int CreateSteamPipe(void*)
{
    return ++lastPipe;
}

static int ConnectToGlobalUser(void*, int)
{
    struct stat folder;
    const char* state = getenv("STEAM_STUB_STATE");
    return state && stat(state, &folder) == 0 && S_ISDIR(folder.st_mode) ? 1 : 0;
}

static void* GetISteamUserStats(void*, int, int pipe, const char*)
{
    struct stat file;
    if (stat(StateFile().c_str(), &file) != 0) return nullptr;
    return new UserStats{userStatsVTable, pipe};
}

static void* clientVTable[] = {
    (void*)CreateSteamPipe, nullptr, (void*)ConnectToGlobalUser, nullptr, nullptr, nullptr,
    nullptr, nullptr, nullptr, nullptr, nullptr, nullptr, (void*)GetISteamUserStats,
};
static void* client = clientVTable;

extern "C" void* CreateInterface(const char* version, int*)
{
    std::string name = version;
    return name == "SteamClient018" || name == "SteamClient019" || name == "SteamClient020" ? &client : nullptr;
}

extern "C" int Steam_BGetCallback(int pipe, CallbackMsg* message)
{
    auto& queue = callbacks[pipe];
    if (queue.empty()) return 0;
    *message = queue.front();
    return 1;
}

extern "C" int Steam_FreeLastCallback(int pipe)
{
    auto& queue = callbacks[pipe];
    if (queue.empty()) return 0;
    queue.pop_front();
    return 1;
}
