/*
 * Drives Program inside the test process, capturing console output in a StringWriter and asserting
 * on printed lines and on the client and server members; tests that need launch arguments instead
 * run the built start as a child dotnet process and read its standard output. Each test starts a
 * fresh Program through Start, and Dispose destroys whatever it created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EasyAntiCheat.Client;
using EasyAntiCheat.Client.Hydra;
using EasyAntiCheat.Server;
using EasyAntiCheat.Server.Scout;
using UnityEngine;
using Xunit;

// The engine, the runtimes and the console are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EacTests : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private Program game;

    /// <summary>
    /// xUnit builds a new instance per test, so Output holds only this test's lines.
    /// </summary>
    public EacTests() => Console.SetOut(output);

    public void Dispose() => game?.Dispose();

    private Program Start() => game = new Program();

    private string Output => output.ToString();

    /// <summary>Runs the start as its own process, since launch arguments are read from the process's command line.</summary>
    private static string RunStart(string _args, string _input)
    {
        // Start.dll is looked up in the test output folder, which is also the child's working
        // directory.
        var info = new ProcessStartInfo("dotnet", "Start.dll " + _args) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        using var process = Process.Start(info);
        process.StandardInput.Write(_input);
        // Closing input makes the child's ReadLine return null, ending Main's loop without a quit
        // line, so ReadToEnd can return.
        process.StandardInput.Close();
        return process.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void Startup_LoadsRuntime_AndStatusNeedsServerInfo()
    {
        Start();
        Assert.Contains("INF [EAC] Initialized :: ", Output);
        Assert.True(game.Client.IsAntiCheatEnabled());
        Assert.False(game.Client.IsAntiCheatUsedOnServer());
    }

    [Theory]
    [InlineData("-x -NoEaC")]
    [InlineData("-dedicated")]
    public void Startup_SkipsRuntime_WithNoEacInAnyCaseOrPosition_OrOnDedicatedServer(string _args)
    {
        string printed = RunStart(_args, "status\n");
        Assert.DoesNotContain("Initializing", printed);
        Assert.Contains("IsAntiCheatEnabled: False", printed);
    }

    [Theory]
    [InlineData("-debugeac", false)]
    [InlineData("-debugeac=verbose", true)]
    public void DebugEac_RaisesLibraryLevel_AndVerboseLogsMessagesAndEmptyPollsPer100(string _args, bool _verbose)
    {
        // After connect's five frames, "frames 150" adds 155 more, past the 100 counted in the
        // summary line.
        string printed = RunStart(_args, "connect bob\nframes 150\n");
        Assert.Contains("[EAC] Log: Client runtime received", printed);
        // 17 is the challenge's length: one type byte and the 16-byte session key that
        // RegisterClient queues.
        Assert.Equal(_verbose, printed.Contains("[EAC] PushNetworkMessage (len=17)"));
        Assert.Equal(_verbose, printed.Contains("[EAC] PopNetworkMessage (result=False, len=-1); false outputs skipped=100"));
    }

    [Fact]
    public void StateChange_OtherThanZeroIsAViolationThatStays_AndOpensTheMessageBox()
    {
        Start();
        // default is the zero state change, which leaves anti-cheat on until a non-zero one
        // arrives.
        Runtime.RaiseStateChange(default, "fine");
        Assert.True(game.Client.IsAntiCheatEnabled());
        Runtime.RaiseStateChange(StateChangeType.IntegrityViolation, "");
        Assert.Contains("[MessageBox OK] EAC: Game files were modified\nYou can't play", Output);
        Runtime.RaiseStateChange((StateChangeType)7, "x");
        Assert.Contains("[MessageBox OK] EAC: Anti-cheat error\n7: x\nYou can't play", Output);
        Runtime.RaiseStateChange(default, "fine");
        Assert.False(game.Client.IsAntiCheatEnabled());
    }

    [Fact]
    public void Relay_CarriesTheHandshakeUntilAuthenticated_AndDisconnectFreesThePlayer()
    {
        // The Authenticated line is expected after one Run, so its five frames must carry the
        // challenge and the answer both ways.
        Start().Run("connect bob");
        Assert.Contains("Authenticated: 'bob'", Output);
        Assert.True(game.Client.IsAntiCheatUsedOnServer());
        game.Run("disconnect");
        Assert.Contains("[EAC] Log: Unregistered 'bob'", Output);
        Assert.False(game.Client.IsAntiCheatUsedOnServer());
    }

    [Fact]
    public void ProtectedStream_IsRestoredOnlyByTheOtherSide()
    {
        Start().Run("connect bob");
        game.Run("protect hello");
        // Protected bytes must not read as the plain text, while each unprotect restores it.
        Assert.DoesNotContain("EACClient.ProtectStream: True \"HDR:hello\"", Output);
        Assert.Contains("EACServer.UnprotectStream: True \"HDR:hello\"", Output);
        Assert.DoesNotContain("EACServer.ProtectStream: True \"HDR:hello\"", Output);
        Assert.Contains("EACClient.UnprotectStream: True \"HDR:hello\"", Output);
    }

    [Fact]
    public void ClientProtect_NeedsTheConnection_WhileUnprotectNeedsOnlyTheSession()
    {
        Start();
        var player = new ClientInfo { playerId = "eve" };
        // Registered and listed but without Connect, so IsClient and the server info are never set
        // here.
        game.Server.RegisterUser(player);
        game.Connections.Clients.List.Add(player);
        var stream = new MemoryStream(new byte[8]);
        Assert.False(game.Client.ProtectStream(stream, 0));
        Assert.False(game.Client.UnprotectStream(stream, 0));
        // After one frame the client holds the session, so unprotecting the server-protected zeros
        // returns them unchanged, while client protect still fails.
        game.Frames(1);
        Assert.True(game.Server.ProtectStream(player, stream, 0));
        Assert.True(game.Client.UnprotectStream(stream, 0));
        Assert.Equal(new byte[8], stream.ToArray());
        Assert.False(game.Client.ProtectStream(stream, 0));
    }

    [Fact]
    public void FailedLoad_LeavesNoProtection_AndMessagesAreOnlyWarnedAbout()
    {
        // Set before Start so the runtime load made while constructing the Program fails.
        Runtime.FailNextLoad = true;
        Start().Run("connect bob");
        game.Run("protect x");
        Assert.Contains("ERR [EAC] Initialization failed :: Failure: ", Output);
        Assert.Contains("WRN [EAC] Received EAC package but EAC was not initialized", Output);
        Assert.Contains("EACClient.UnprotectStream: False", Output);
        Assert.False(game.Client.IsAntiCheatEnabled());
    }

    [Fact]
    public void ReportCategories_AreKeyedByTheirNumbers()
    {
        var categories = EACClient.GetPlayerReportCategories();
        Assert.Equal(5, categories.Count);
        Assert.Equal("SpeedHack", categories[(int)PlayerReportCategory.SpeedHack]);
    }

    [Fact]
    public void DestroyingTheClient_ReleasesTheRuntime()
    {
        Start();
        MonoBehaviour.Destroy(game.Client);
        Assert.False(Runtime.Initialized);
    }

    [Fact]
    public void Server_StartsAndStops_AndRoutesLibraryLinesByLevel()
    {
        Start();
        // None is the lowest level and passes Log.Write's check, since Error, a higher level, is
        // printed, so its absence shows the game's output handler drops None lines itself.
        foreach (var level in new[] { LogLevel.None, LogLevel.Error, LogLevel.Warning, LogLevel.Info })
            EasyAntiCheat.Server.Log.Write(level, "line " + level);
        game.Dispose();
        Assert.Contains("INF [EAC] Starting EAC server", Output);
        Assert.DoesNotContain("line None", Output);
        Assert.Contains("ERR [EAC] Log: line Error", Output);
        Assert.Contains("WRN [EAC] Log: line Warning", Output);
        Assert.Contains("INF [EAC] Log: line Info", Output);
        Assert.Contains("INF [EAC] Log: Server stopped", Output);
        Assert.Contains("INF [EAC] Log: Report service stopped", Output);
    }

    [Fact]
    public void Host_WithEacDisabled_IsInert()
    {
        string prefs = Path.Combine(AppContext.BaseDirectory, "GamePrefs.txt");
        // The host reads GamePrefs.txt from the output folder; the finally block writes it back so
        // later tests start with anti-cheat on.
        File.WriteAllText(prefs, "EACEnabled=false\n");
        try
        {
            Start().Run("connect bob");
            game.Run("report x 0 y");
            Assert.DoesNotContain("Registering user", Output);
            Assert.DoesNotContain("Reporting user", Output);
            Assert.False(game.Client.IsAntiCheatUsedOnServer());
            Assert.False(game.Server.ProtectStream(game.Player, new MemoryStream(), 0));
        }
        finally
        {
            File.WriteAllText(prefs, "EACEnabled=true\n");
        }
    }

    [Fact]
    public void StatusHandler_KicksForViolationsAndBans_AndNeverAuthenticatesAKickedPlayer()
    {
        var kicks = new List<GameUtils.KickPlayerData>();
        int authenticated = 0;
        // Handlers are installed again so kicks and authentications are collected in this test.
        Start().Server.OnStartAsServer(_client => authenticated++, (_client, _data) => kicks.Add(_data));
        // A timed ban and, with no date, a permanent one.
        game.Run("ban ann 2030-01-01");
        game.Run("ban ben");
        game.Run("connect ann");
        game.Run("connect ben");
        var cy = new ClientInfo { playerId = "cy" };
        game.Server.RegisterUser(cy);
        // 2 is Protocol.Answer, and one further byte can't match the 32-byte SHA-256 proof, so the
        // server records a violation.
        game.Server.PushMessage(cy, new byte[] { 2, 0 });
        game.Frames(1);
        Assert.Equal((GameUtils.EKickReason.EacBan, new DateTime(2030, 1, 1)), (kicks[0].reason, kicks[0].banUntil));
        Assert.Equal((GameUtils.EKickReason.EacBan, DateTime.MaxValue), (kicks[1].reason, kicks[1].banUntil));
        Assert.Equal((GameUtils.EKickReason.EacViolation, default(DateTime)), (kicks[2].reason, kicks[2].banUntil));
        // With the kick callback null, a banned player connecting again must still never be
        // authenticated.
        game.Server.OnStartAsServer(_client => authenticated++, null);
        game.Run("connect ben");
        Assert.Equal(0, authenticated);
    }

    [Fact]
    public void FreeUser_SwallowsTheLibrarysException()
    {
        // A fresh ClientInfo was never registered, so the library's UnregisterClient throws
        // ArgumentException, which FreeUser logs instead of raising.
        Start().Server.FreeUser(new ClientInfo());
        Assert.Contains("[EAC] FreeUser exception: System.ArgumentException", Output);
    }

    [Fact]
    public void ReportPlayer_PassesAReasonOutsideTheCategoriesOnAsItIs()
    {
        Start().Run("connect rob");
        // 99 matches no category, and an enum value without a member prints as its number, so the
        // report line reads "for 99"; the reporter is the connected player's id.
        game.Run("report zed 99 aim bot");
        Assert.Contains("Player report sent: zed reported by rob for 99: aim bot", Output);
    }
}
