/*
 * Runs helper.exe from the build folder under mono, once per call, and checks its exit code
 * together with the trimmed JSON it prints. Each test object gets a fresh temporary state folder,
 * seeded with a 480.txt of achievement ids and times, which Dispose deletes. Run uses that folder
 * and the build folder as the library path, while RunWith lets a test change either one to reach
 * the error paths. Some tests run the helper a second time with status, or read files, to check
 * what the first call saved. The tests share the build folder, so they run one at a time.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs build/helper.exe under Mono with the stand-ins from stubs/ and a state folder of its own.
public class HelperTests : IDisposable
{
    /// <summary>
    /// From a base directory such as tests/bin/Debug/net8.0/, four levels up reaches the folder
    /// that holds tests, and build is found beside it.
    /// </summary>
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../build"));
    readonly string state = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A nonzero second column marks an achievement as unlocked at that time, so only ACH_B starts
    /// unlocked.
    /// </summary>
    public HelperTests() => File.WriteAllText(Path.Combine(state, "480.txt"), "ACH_A 0\nACH_B 1234\nACH_C 0\n");

    public void Dispose() => Directory.Delete(state, true);

    (int, string) Run(params string[] args) => RunWith(state, Build, args);

    /// <summary>
    /// The error test pairs a null state with the "client not running" message and an empty library
    /// path with the DLL load failure.
    /// </summary>
    static (int, string) RunWith(string? state, string libraryPath, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Build, "helper.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["STEAM_STUB_STATE"] = state;
        start.Environment["LD_LIBRARY_PATH"] = libraryPath;
        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child
        // process.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void NoArgumentsPrintsUsage() =>
        Assert.Equal((1, "{\"success\":false,\"error\":\"Uso: helper.exe <appId> [achId1,achId2,...] [unlock/lock/status/query]\"}"), Run());

    [Fact]
    public void NonNumericAppIdIsRejected() =>
        Assert.Equal((1, "{\"success\":false,\"error\":\"AppID inválido.\"}"), Run("abc"));

    [Fact]
    public void QueryAsModeOrSecondArgument()
    {
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"queried\":true}"), Run("480", "ACH_A", "query"));
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"queried\":true}"), Run("480", "request", "unlock"));
        Assert.Equal("ACH_A 0\nACH_B 1234\nACH_C 0\n", File.ReadAllText(Path.Combine(state, "480.txt")));
    }

    [Fact]
    public void StatusListsUnlockTimesOfAchievedOnly() =>
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"status\":{\"ACH_A\":false,\"ACH_B\":true,\"NOPE\":false},\"unlockTimes\":{\"ACH_B\":1234}}"),
            Run("480", "ACH_A,ACH_B,NOPE", "status"));

    [Fact]
    public void UnlockCountsDefinedIdsAndStoresThem()
    {
        // NOPE is not in 480.txt, so only the two defined ids are counted.
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"modifiedCount\":2,\"stored\":true}"), Run("480", "ACH_A,NOPE,ACH_C"));
        string output = Run("480", "ACH_A,ACH_C,NOPE", "status").Item2;
        Assert.Contains("\"status\":{\"ACH_A\":true,\"ACH_C\":true,\"NOPE\":false}", output);
        // Unlock times come from the clock, so the test only checks that they are positive
        // integers.
        Assert.Matches("\"unlockTimes\":\\{\"ACH_A\":[1-9][0-9]*,\"ACH_C\":[1-9][0-9]*\\}", output);
    }

    [Fact]
    public void LockClearsAchievement()
    {
        // The uppercase mode still locks, so the mode is matched without regard to case.
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"modifiedCount\":1,\"stored\":true}"), Run("480", "ACH_B", "LOCK"));
        Assert.Contains("\"status\":{\"ACH_B\":false},\"unlockTimes\":{}", Run("480", "ACH_B", "status").Item2);
    }

    [Fact]
    public void UnknownModeUnlocks()
    {
        Assert.Equal((0, "{\"success\":true,\"appId\":480,\"modifiedCount\":1,\"stored\":true}"), Run("480", "ACH_A", "grant"));
        Assert.Contains("\"ACH_A\":true", Run("480", "ACH_A", "status").Item2);
    }

    [Fact]
    public void EmptyAndBlankIdsAreSkipped() =>
        Assert.Contains("\"status\":{\"ACH_A\":false,\"ACH_B\":true}", Run("480", ",ACH_A,, ,ACH_B,", "status").Item2);

    [Fact]
    public void ErrorPathsFailWithTheirMessage()
    {
        Assert.Equal((1, "{\"success\":false,\"error\":\"Não foi possível carregar a steamclient DLL.\"}"), RunWith(state, "", "480", "query"));
        Assert.Equal((1, "{\"success\":false,\"error\":\"O cliente Steam não está em execução ou não há usuário conectado.\"}"), RunWith(null, Build, "480", "query"));
        // No 481.txt exists in the state folder, and the helper reports the missing stats
        // interface for it.
        Assert.Equal((1, "{\"success\":false,\"error\":\"Interface ISteamUserStats não disponível para o jogo.\"}"), Run("481", "query"));
    }

    [Fact]
    public void AppIdFileIsRemovedAfterSuccess()
    {
        // The failed 481 run leaves steam_appid.txt in place, and the successful 480 run removes
        // it.
        Run("481", "query");
        Assert.True(File.Exists(Path.Combine(Build, "steam_appid.txt")));
        Run("480", "query");
        Assert.False(File.Exists(Path.Combine(Build, "steam_appid.txt")));
    }
}
