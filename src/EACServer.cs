/*
 * Hosts the server side of the anti-cheat when the EACEnabled game pref is set. OnStartAsServer
 * stores the authentication and kick callbacks, then creates the server, a Scout report service
 * and the NetProtect handle. Clients are added with RegisterUser and removed with FreeUser, and
 * their payloads arrive through PushMessage. Each Update lets the server process client updates,
 * then drains every connected client's outgoing queue into packages. Status results come back
 * through UserStatusHandler, which kicks or confirms authentication. StopServer, also run on
 * destroy, disposes and nulls the objects, so the methods that depend on them stop doing anything.
 */
using System;
using System.IO;
using EasyAntiCheat.Server;
using EasyAntiCheat.Server.Hydra;
using EasyAntiCheat.Server.Hydra.NetProtect;
using EasyAntiCheat.Server.Scout;
using UnityEngine;

public class EACServer : SingletonMonoBehaviour<EACServer>
{
    /// <summary>
    /// Both delegates are stored even when EAC is disabled.
    /// </summary>
    private AuthenticationSuccessfulCallbackDelegate authSuccessfulDelegate;
    private KickPlayerDelegate kickPlayerDelegate;
    private EasyAntiCheatServer<ClientInfo> server;

    private bool debugEac;
    private int debugEacFalseCount;
    private float debugEacNextOutput;

    private Scout eacScout;
    private INetProtect<ClientInfo> netProtect;

    protected override void singletonDestroy()
    {
        StopServer();
    }

    public void OnStartAsServer(AuthenticationSuccessfulCallbackDelegate _authSuccessfulDelegate,
        KickPlayerDelegate _kickPlayerDelegate)
    {
        // Stored before the EacEnabled check, so the delegates are set even when no server is
        // created.
        authSuccessfulDelegate = _authSuccessfulDelegate;
        kickPlayerDelegate = _kickPlayerDelegate;

        if (EacEnabled())
        {
            Log.Out("[EAC] Starting EAC server");
            // Info is the default; any debugeac value raises it to verbose, and only "verbose"
            // turns on per-message logging.
            EasyAntiCheat.Server.Log.Level = EasyAntiCheat.Server.LogLevel.Info;

            string debug = GameUtils.GetLaunchArgument("debugeac");
            if (debug != null)
            {
                EasyAntiCheat.Server.Log.Level = EasyAntiCheat.Server.LogLevel.Verbose;
                if (debug == "verbose")
                    debugEac = true;
            }

            EasyAntiCheat.Server.Log.SetOut(ServerLogHandler);
            EasyAntiCheat.Server.Log.TimestampFormat = null; // Log already has a timestamp

            // UserStatusHandler receives every client status change the server reports.
            server = new EasyAntiCheatServer<ClientInfo>(UserStatusHandler, "7 Days To Die");

            eacScout = new Scout();

            netProtect = server.NetProtect;
        }
    }

    public void StopServer()
    {
        // Cleared first, so the stream methods already return false while the server is being
        // disposed.
        netProtect = null;
        if (server != null)
        {
            Log.Out("[EAC] Stopping EAC server");
            server.Dispose();
            server = null;
        }
        if (eacScout != null)
        {
            Log.Out("[EAC] Stopping EAC scout service");
            eacScout.Dispose();
            eacScout = null;
        }
    }

    private void ServerLogHandler(LogLevel _level, string _message)
    {
        // Info, Verbose and Unhandled go to normal output, Warning goes to warnings, None is
        // dropped, and any other level is logged as an error.
        switch (_level)
        {
            case LogLevel.Info:
            case LogLevel.Verbose:
            case LogLevel.Unhandled:
                Log.Out("[EAC] Log: " + _message);
                break;
            case LogLevel.Warning:
                Log.Warning("[EAC] Log: " + _message);
                break;
            case LogLevel.None:
                break;
            default:
                Log.Error("[EAC] Log: " + _message);
                break;
        }
    }

    protected void UserStatusHandler(ClientStatusUpdate<ClientInfo> _userStatus)
    {
        Log.Out("[EAC] UserStatusHandler callback. Status: {0} ReqKick: {1} Message: {2}", _userStatus.Status, _userStatus.RequiresKick,
            _userStatus.Message);

        var client = _userStatus.Client;

        if (client == null)
        {
            Log.Out("[EAC] User unknown");
            return;
        }

        // Kicks return early, so a kicked client never reaches the authentication callback. If no
        // kick delegate is set, nothing happens.
        if (_userStatus.RequiresKick)
        {
            if (kickPlayerDelegate != null)
            {
                DateTime? dateTime;
                if (_userStatus.IsBanned(out dateTime))
                {
                    // A ban without an end date is given DateTime.MaxValue as its expiry.
                    kickPlayerDelegate(client, new GameUtils.KickPlayerData(GameUtils.EKickReason.EacBan,
                        (int) _userStatus.Status, dateTime ?? DateTime.MaxValue, _userStatus.Message));
                }
                else
                {
                    kickPlayerDelegate(client, new GameUtils.KickPlayerData(GameUtils.EKickReason.EacViolation, (int) _userStatus.Status,
                        default(DateTime), _userStatus.Message));
                }
            }
            return;
        }

        if (_userStatus.Status == EasyAntiCheat.Server.ClientStatus.ClientAuthenticated)
        {
            // Called without a null check; it runs only for ClientAuthenticated.
            authSuccessfulDelegate(client);
        }
    }

    public void RegisterUser(ClientInfo _client)
    {
        if (server != null)
        {
            Log.Out("[EAC] Registering user: " + _client);
            // Does nothing when the server is absent, such as when EAC is disabled.
            server.RegisterClient(_client, _client.playerId, _client.ip, _client.ownerId, _client.playerName, PlayerRegisterFlags.None);
        }
    }

    public void FreeUser(ClientInfo _client)
    {
        // Exceptions from unregistering are caught and logged at normal level, so FreeUser never
        // throws to its caller.
        try
        {
            if (server != null)
            {
                Log.Out("[EAC] FreeUser: " + _client);
                server.UnregisterClient(_client);
            }
        }
        catch (Exception e)
        {
            Log.Out("[EAC] FreeUser exception: " + e);
        }
    }

    public void PushMessage(ClientInfo _cInfo, byte[] _data)
    {
        if (server != null)
        {
            if (debugEac)
                Log.Out("[EAC] PushNetworkMessage (len={0}, from={1})", _data.Length, _cInfo.playerId);
            server.PushNetworkMessage(_cInfo, _data, _data.Length);
        }
        else
            Log.Warning("[EAC] Server: Received EAC package but EAC was not initialized");
    }

    public void ReportPlayer(ClientInfo _reportingPlayer, string _reportedPlayerGuid, int _reason, string _message)
    {
        if (eacScout != null)
        {
            // The integer is cast without a range check; GetPlayerReportCategories on the client
            // produces these values.
            PlayerReportCategory reportCategory = (PlayerReportCategory) _reason;
            Log.Out($"[EAC] Reporting user: {_reportedPlayerGuid} - reason: {reportCategory.ToStringCached()} - message: {_message} - report from: {_reportingPlayer}");
            eacScout.SendPlayerReport(_reportedPlayerGuid, _reportingPlayer.playerId, reportCategory, _message);
        }
    }

    protected void Update()
    {
        if (server != null)
        {
            server.HandleClientUpdates();

            // Every connected client's queue is drained each frame, one package per popped
            // message.
            var clients = ConnectionManager.Instance.Clients.List;
            for (int i = 0; i < clients.Count; i++)
            {
                var cInfo = clients[i];
                for (byte[] data; PopMessages(cInfo, out data, out int length); )
                {
                    cInfo.SendPackage(NetPackageManager.GetPackage<NetPackageEAC>().Setup(length, data));
                }
            }
        }
    }

    /// <summary>
    /// Uses the same throttling as the client, but the counter is shared across all clients. With
    /// five clients there are at least five empty pops per frame, so the 100 limit is reached after
    /// 20 frames.
    /// </summary>
    protected bool PopMessages(ClientInfo _cInfo, out byte[] _buffer, out int _length)
    {
        bool ret = server.PopNetworkMessage(_cInfo, out _buffer, out _length);

        if (debugEac)
        {
            bool logOutput = ret;
            if (!ret)
            {
                debugEacFalseCount++;

                if (debugEacFalseCount >= 100)
                    logOutput = true;
                else if (debugEacNextOutput < Time.time)
                    logOutput = true;
            }

            if (logOutput)
            {
                Log.Out("[EAC] PopNetworkMessage({2}) (result={0}, len={1}); false outputs skipped={3}", ret, ret ? _length : -1,
                    _cInfo.playerId, debugEacFalseCount);
                debugEacFalseCount = 0;
                debugEacNextOutput = Time.time + 10;
            }
        }

        return ret;
    }

    public bool ProtectStream(ClientInfo _cInfo, MemoryStream _stream, long _startOffset)
    {
        // Unlike the client, there is no connection check; the handle encrypts per client, in
        // place.
        if (netProtect != null)
        {
            var result = netProtect.ProtectMessage(_cInfo, _stream, _startOffset, _stream, _startOffset);

            if (!result)
            {
                Log.Error($"[EAC] Protect: Server: Failed encrypting stream for {_cInfo.playerId}, ProtectResult: {result}");
            }

            return result;
        }

        return false;
    }

    public bool UnprotectStream(ClientInfo _cInfo, MemoryStream _stream, long _startOffset)
    {
        if (netProtect != null)
        {
            var result = netProtect.UnprotectMessage(_cInfo, _stream, _startOffset, _stream, _startOffset);

            if (!result)
            {
                Log.Error($"[EAC] Protect: Server: Failed decrypting stream from {_cInfo.playerId}, UnprotectResult: {result}");
            }

            return result;
        }

        return false;
    }

    public bool EacEnabled()
    {
        // Reads the game pref on every call, so its value at OnStartAsServer decides whether a
        // server is created.
        return GamePrefs.GetBool(EnumGamePrefs.EACEnabled);
    }
}
