/*
 * Runs as a command-line helper that takes an app ID, a comma-separated list of achievement IDs
 * and a mode, then drives the locally installed Steam client library to report, set or clear those
 * achievements and prints one JSON object describing the outcome. Main loads the client DLL,
 * resolves its exported entry points, creates a client interface, opens a pipe, connects to the
 * logged-in user and obtains the user-stats interface, calling each interface method through a raw
 * vtable slot. Stats are requested and pending callbacks drained before any achievement is read or
 * changed. A steam_appid.txt beside the executable is written at start and deleted on each success
 * path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CybeDex
{
    class Program
    {
        /// <summary>
        /// Mirrors the native callback record that Steam_BGetCallback fills in; sequential layout
        /// with 8-byte packing keeps the field offsets aligned with the native struct. The draining
        /// loops only receive these records and discard them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct CallbackMsg
        {
            public int m_hSteamUser;
            public int m_iCallback;
            public IntPtr m_pubParam;
            public int m_cubParam;
        }

        /// <summary>
        /// These imports load the client DLL from the Steam folder and look up its exports by name;
        /// SetDllDirectory adds that folder to the search path so the DLL's own dependencies also
        /// resolve from there.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Each delegate describes one cdecl native function; interface methods take the object
        /// pointer explicitly as thisPtr because they are invoked through raw vtable entries, not
        /// through a managed wrapper.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateInterfaceFn(string version, IntPtr returnCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateSteamPipeFn(IntPtr thisPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool BReleaseSteamPipeFn(IntPtr thisPtr, int hPipe);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ConnectToGlobalUserFn(IntPtr thisPtr, int hPipe);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetISteamUserStatsFn(IntPtr thisPtr, int hUser, int hPipe, string pchVersion);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong RequestCurrentStatsFn(IntPtr thisPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool GetAchievementFn(IntPtr thisPtr, string pchName, out bool pbAchieved);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool GetAchievementAndUnlockTimeFn(IntPtr thisPtr, string pchName, out bool pbAchieved, out uint punUnlockTime);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool SetAchievementFn(IntPtr thisPtr, string pchName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool ClearAchievementFn(IntPtr thisPtr, string pchName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool StoreStatsFn(IntPtr thisPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool Steam_BGetCallbackFn(int hPipe, out CallbackMsg pCallbackMsg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool Steam_FreeLastCallbackFn(int hPipe);

        /// <summary>
        /// Reads the vtable pointer from the object's first word, then the entry functionIndex
        /// pointer-sized slots further on. Example: in a 64-bit process index 12 reads the address
        /// at vtable + 96 bytes; in a 32-bit process the same index reads vtable + 48.
        /// </summary>
        private static IntPtr GetVTableFunction(IntPtr objectPtr, int functionIndex)
        {
            IntPtr vtable = Marshal.ReadIntPtr(objectPtr);
            return Marshal.ReadIntPtr(vtable, functionIndex * IntPtr.Size);
        }

        /// <summary>
        /// Returns 0 after printing a JSON line with success true, and 1 after printing a JSON line
        /// with an error message.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("{\"success\":false,\"error\":\"Uso: helper.exe <appId> [achId1,achId2,...] [unlock/lock/status/query]\"}");
                return 1;
            }

            ulong appId;
            if (!ulong.TryParse(args[0], out appId))
            {
                Console.WriteLine("{\"success\":false,\"error\":\"AppID inválido.\"}");
                return 1;
            }

            // With only an app ID, ids is empty and mode defaults to unlock, so the run stores
            // stats with modifiedCount 0. A second argument of query or request, in any case,
            // forces query mode whatever the third argument says.
            string ids = args.Length >= 2 ? args[1] : "";
            string mode = args.Length >= 3 ? args[2].ToLower() : "unlock";

            if (ids.ToLower() == "query" || ids.ToLower() == "request")
            {
                mode = "query";
                ids = "";
            }

            // The environment variables and the steam_appid.txt file tell the client library which
            // app this process acts as, so they are set before the DLL is loaded and the
            // interfaces are created. A failed file write is ignored.
            Environment.SetEnvironmentVariable("SteamAppId", appId.ToString());
            Environment.SetEnvironmentVariable("SteamGameId", appId.ToString());

            string appIdFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steam_appid.txt");
            try { File.WriteAllText(appIdFile, appId.ToString()); } catch { }

            // The default install folder is kept when the registry key or value is missing or
            // unreadable; the stored path uses forward slashes, which are turned into backslashes.
            string steamPath = @"C:\Program Files (x86)\Steam";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("SteamPath");
                        if (val != null) steamPath = val.ToString().Replace('/', '\\');
                    }
                }
            }
            catch { }

            SetDllDirectory(steamPath);

            // Chooses the DLL that matches the process bitness, because a 64-bit process cannot
            // load the 32-bit library and vice versa.
            IntPtr hLib = LoadLibrary(IntPtr.Size == 8 ? "steamclient64.dll" : "steamclient.dll");
            if (hLib == IntPtr.Zero)
            {
                Console.WriteLine("{\"success\":false,\"error\":\"Não foi possível carregar a steamclient DLL.\"}");
                return 1;
            }

            IntPtr pCreateInterface = GetProcAddress(hLib, "CreateInterface");
            var createInterface = (CreateInterfaceFn)Marshal.GetDelegateForFunctionPointer(pCreateInterface, typeof(CreateInterfaceFn));

            IntPtr pSteam_BGetCallback = GetProcAddress(hLib, "Steam_BGetCallback");
            var steam_BGetCallback = (Steam_BGetCallbackFn)Marshal.GetDelegateForFunctionPointer(pSteam_BGetCallback, typeof(Steam_BGetCallbackFn));

            IntPtr pSteam_FreeLastCallback = GetProcAddress(hLib, "Steam_FreeLastCallback");
            var steam_FreeLastCallback = (Steam_FreeLastCallbackFn)Marshal.GetDelegateForFunctionPointer(pSteam_FreeLastCallback, typeof(Steam_FreeLastCallbackFn));

            // Tries client interface versions from newest to oldest and keeps the first non-null
            // pointer.
            IntPtr steamClient = createInterface("SteamClient020", IntPtr.Zero);
            if (steamClient == IntPtr.Zero) steamClient = createInterface("SteamClient019", IntPtr.Zero);
            if (steamClient == IntPtr.Zero) steamClient = createInterface("SteamClient018", IntPtr.Zero);

            if (steamClient == IntPtr.Zero)
            {
                Console.WriteLine("{\"success\":false,\"error\":\"Versão do SteamClient incompatível.\"}");
                return 1;
            }

            // Slot 0 of the client vtable is called as CreateSteamPipe and slot 2 as
            // ConnectToGlobalUser; the pipe and user handles they return are passed to every later
            // call that needs them, and a user handle of 0 means no connection.
            IntPtr pCreateSteamPipe = GetVTableFunction(steamClient, 0);
            var createSteamPipe = (CreateSteamPipeFn)Marshal.GetDelegateForFunctionPointer(pCreateSteamPipe, typeof(CreateSteamPipeFn));
            int pipe = createSteamPipe(steamClient);

            IntPtr pConnectToGlobalUser = GetVTableFunction(steamClient, 2);
            var connectToGlobalUser = (ConnectToGlobalUserFn)Marshal.GetDelegateForFunctionPointer(pConnectToGlobalUser, typeof(ConnectToGlobalUserFn));
            int user = connectToGlobalUser(steamClient, pipe);

            if (user == 0)
            {
                Console.WriteLine("{\"success\":false,\"error\":\"O cliente Steam não está em execução ou não há usuário conectado.\"}");
                return 1;
            }

            // Slot 12 is called to fetch the user-stats interface for this user and pipe; version
            // 011 is tried first, and 012 only if that yields null.
            IntPtr pGetISteamUserStats = GetVTableFunction(steamClient, 12);
            var getISteamUserStats = (GetISteamUserStatsFn)Marshal.GetDelegateForFunctionPointer(pGetISteamUserStats, typeof(GetISteamUserStatsFn));

            string interfaceVersion = "STEAMUSERSTATS_INTERFACE_VERSION011";
            IntPtr pUserStats = getISteamUserStats(steamClient, user, pipe, interfaceVersion);

            if (pUserStats == IntPtr.Zero)
            {
                interfaceVersion = "STEAMUSERSTATS_INTERFACE_VERSION012";
                pUserStats = getISteamUserStats(steamClient, user, pipe, interfaceVersion);
            }

            if (pUserStats == IntPtr.Zero)
            {
                Console.WriteLine("{\"success\":false,\"error\":\"Interface ISteamUserStats não disponível para o jogo.\"}");
                return 1;
            }

            // Requests the current stats and ignores the returned value. The fixed 600 ms sleep
            // gives the reply time to arrive, and the loop then pops and frees every queued
            // callback without reading it, emptying the queue before achievements are touched.
            IntPtr pRequestCurrentStats = GetVTableFunction(pUserStats, 0);
            var requestCurrentStats = (RequestCurrentStatsFn)Marshal.GetDelegateForFunctionPointer(pRequestCurrentStats, typeof(RequestCurrentStatsFn));
            requestCurrentStats(pUserStats);

            Thread.Sleep(600);
            CallbackMsg callback;
            while (steam_BGetCallback(pipe, out callback))
            {
                steam_FreeLastCallback(pipe);
            }

            IntPtr pGetAchievement = GetVTableFunction(pUserStats, 6);
            var getAchievement = (GetAchievementFn)Marshal.GetDelegateForFunctionPointer(pGetAchievement, typeof(GetAchievementFn));

            // The unlock-time getter is optional: if resolving it throws, it stays null and status
            // mode falls back to the plain getter.
            GetAchievementAndUnlockTimeFn getAchievementAndUnlockTime = null;
            try
            {
                IntPtr pGetAchievementAndUnlockTime = GetVTableFunction(pUserStats, 9);
                getAchievementAndUnlockTime = (GetAchievementAndUnlockTimeFn)Marshal.GetDelegateForFunctionPointer(pGetAchievementAndUnlockTime, typeof(GetAchievementAndUnlockTimeFn));
            }
            catch { }

            // Query mode stops after the stats request, deletes the app ID file and reports
            // success without reading or changing any achievement.
            if (mode == "query")
            {
                try { if (File.Exists(appIdFile)) File.Delete(appIdFile); } catch { }
                Console.WriteLine($"{{\"success\":true,\"appId\":{appId},\"queried\":true}}");
                return 0;
            }

            // The split drops empty entries and the Trim check in each loop skips whitespace-only
            // ones, so "A, ,B," yields A and B.
            string[] idArray = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Status mode builds two JSON objects: status lists every ID with true or false, while
            // unlockTimes lists only IDs that are achieved and have a nonzero time. If the
            // time-aware call throws, the plain getter is tried; if that also fails, achieved
            // keeps its starting value false. The getters' bool results are ignored, so an unknown
            // ID is also reported as false. Example: A achieved at 12345 and B not achieved give
            // status {"A":true,"B":false} and unlockTimes {"A":12345}.
            if (mode == "status")
            {
                var statusList = new List<string>();
                var unlockTimeList = new List<string>();

                foreach (var arg in idArray)
                {
                    string achId = arg.Trim();
                    if (string.IsNullOrEmpty(achId)) continue;

                    bool achieved = false;
                    uint unlockTime = 0;

                    try
                    {
                        if (getAchievementAndUnlockTime != null)
                        {
                            getAchievementAndUnlockTime(pUserStats, achId, out achieved, out unlockTime);
                        }
                        else
                        {
                            getAchievement(pUserStats, achId, out achieved);
                        }
                    }
                    catch
                    {
                        try { getAchievement(pUserStats, achId, out achieved); } catch { }
                    }

                    statusList.Add($"\"{achId}\":{(achieved ? "true" : "false")}");
                    if (achieved && unlockTime != 0)
                    {
                        unlockTimeList.Add($"\"{achId}\":{unlockTime}");
                    }
                }

                try { if (File.Exists(appIdFile)) File.Delete(appIdFile); } catch { }
                // Doubled braces in the interpolated string produce the literal JSON braces around
                // the object and the two nested maps.
                Console.WriteLine($"{{\"success\":true,\"appId\":{appId},\"status\":{{{string.Join(",", statusList)}}},\"unlockTimes\":{{{string.Join(",", unlockTimeList)}}}}}");
                return 0;
            }

            // Any mode other than lock, status or query, including an unrecognised word, sets
            // achievements, while lock clears them. Slots 7, 8 and 10 are called as set, clear and
            // store.
            bool isLock = mode == "lock";
            IntPtr pSetAchievement = GetVTableFunction(pUserStats, 7);
            var setAchievement = (SetAchievementFn)Marshal.GetDelegateForFunctionPointer(pSetAchievement, typeof(SetAchievementFn));

            IntPtr pClearAchievement = GetVTableFunction(pUserStats, 8);
            var clearAchievement = (ClearAchievementFn)Marshal.GetDelegateForFunctionPointer(pClearAchievement, typeof(ClearAchievementFn));

            IntPtr pStoreStats = GetVTableFunction(pUserStats, 10);
            var storeStats = (StoreStatsFn)Marshal.GetDelegateForFunctionPointer(pStoreStats, typeof(StoreStatsFn));

            // modifiedCount counts only the IDs for which the set or clear call returned true;
            // storeStats then submits all the changes in a single call.
            int modifiedCount = 0;
            foreach (var arg in idArray)
            {
                string achId = arg.Trim();
                if (string.IsNullOrEmpty(achId)) continue;

                bool success = isLock ? clearAchievement(pUserStats, achId) : setAchievement(pUserStats, achId);
                if (success) modifiedCount++;
            }

            // After storing, a 300 ms pause and a second drain discard the callbacks the store
            // produced; stored is the immediate return value of storeStats.
            bool stored = storeStats(pUserStats);
            Thread.Sleep(300);
            
            CallbackMsg storeCallback;
            while (steam_BGetCallback(pipe, out storeCallback))
            {
                steam_FreeLastCallback(pipe);
            }

            try { if (File.Exists(appIdFile)) File.Delete(appIdFile); } catch { }

            // bool.ToString gives "True" or "False", so ToLower turns it into the JSON literal
            // true or false.
            Console.WriteLine($"{{\"success\":true,\"appId\":{appId},\"modifiedCount\":{modifiedCount},\"stored\":{stored.ToString().ToLower()}}}");
            return 0;
        }
    }
}
