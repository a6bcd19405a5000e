/*
 * Runs the anti-cheat client runtime on non-dedicated builds, unless the -noeac launch argument is
 * given, and relays its traffic to the game server. Runtime.Initialize registers three callbacks:
 * OnLaunchCompleted records success and keeps the NetProtect handle, and OnStateChange latches
 * violations and shows a message box. OnConnectingToServer sets connectedToServer, which lets
 * Update poll the runtime and send its outgoing messages to the server. Incoming payloads go in
 * through PushMessage. ProtectStream and UnprotectStream encrypt and decrypt packet streams in
 * place through the handle. OnDisconnectedFromServer stops the forwarding.
 */
using EasyAntiCheat.Client;
using EasyAntiCheat.Client.Hydra;
using EasyAntiCheat.Client.Hydra.NetProtect;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class EACClient : SingletonMonoBehaviour<EACClient>
{
    /// <summary>
    /// Set only when the launch completes with Success; IsAntiCheatEnabled needs it.
    /// </summary>
    private bool eacClientInitOk;
    private bool eacViolation;
    private bool connectedToServer;

    /// <summary>
    /// True only when the debugeac launch argument equals "verbose"; the two fields below throttle
    /// logging of empty pops.
    /// </summary>
    private bool debugEac;
    private int debugEacFalseCount;
    private float debugEacNextOutput;

    /// <summary>
    /// Stays null until a successful launch, so until then the protect methods return false.
    /// </summary>
    private INetProtect netProtect;

    protected override void singletonDestroy()
    {
        // Mirrors singletonCreated: the runtime is only started on non-dedicated builds, so it is
        // only released there.
        if (!GameManager.IsDedicatedServer)
            Runtime.Release();
    }

    protected override void singletonCreated()
    {
        if (!GameManager.IsDedicatedServer)
        {
            if (Runtime.IsActive() && !NoEacCmdlineArgument())
            {
                Log.Out("[EAC] Initializing ...");
                Runtime.Initialize(OnStateChange, OnLaunchCompleted, OnLaunchProgress);

                // Any value of debugeac raises the library log level to verbose, but only the
                // exact value "verbose" turns on per-message logging in this class.
                string debug = GameUtils.GetLaunchArgument("debugeac");
                if (debug != null)
                {
                    EasyAntiCheat.Server.Log.Level = EasyAntiCheat.Server.LogLevel.Verbose;
                    if (debug == "verbose")
                        debugEac = true;
                }
            }
            else
            {
                Log.Out("[EAC] Not loading, not started from launcher");
            }
        }
    }

    private bool NoEacCmdlineArgument()
    {
        // Compares every argument case-insensitively, including the executable path at index 0.
        for (int i = 0; i < Environment.GetCommandLineArgs().Length; i++)
        {
            if (Environment.GetCommandLineArgs()[i].EqualsCaseInsensitive("-noeac"))
                return true;
        }

        return false;
    }

    private void OnLaunchProgress(object _sender, LoadProgressEventArgs _eventArgs)
    {
    }

    private void OnLaunchCompleted(object _sender, LoadCompletedEventArgs _eventArgs)
    {
        // On failure both eacClientInitOk and netProtect keep their defaults, so
        // IsAntiCheatEnabled returns false and the stream methods return false.
        if (_eventArgs.Status == LoadResult.Success)
        {
            eacClientInitOk = true;
            netProtect = Runtime.NetProtect;
            Log.Out("[EAC] Initialized :: " + _eventArgs.Message);
            return;
        }

        Log.Error("[EAC] Initialization failed :: " + _eventArgs.Status.ToStringCached() + ": " + _eventArgs.Message);
    }

    private void OnStateChange(object _sender, StateChangedEventArgs _eventArgs)
    {
        Log.Out("[EAC] State change");

        bool violation = false;
        string title = null;
        string message = string.Empty;

        // The zero value of the enum counts as no violation. Every other type, named below or not,
        // counts as a violation; only IntegrityViolation gets its own title.
        switch (_eventArgs.Type)
        {
            case default(StateChangeType):
                break;
            default:
                violation = true;
                title = "EAC: " + Localization.Get("eacUnknown");
                message = _eventArgs.Type.ToStringCached() + ": " + _eventArgs.Message;
                Log.Error("[EAC] Unhandled state: {0}, {1}", _eventArgs.Type, _eventArgs.Message);
                break;
            case StateChangeType.IntegrityViolation:
                violation = true;
                title = "EAC: " + Localization.Get("eacIntegrityViolation");
                message = _eventArgs.Message;
                Log.Error("[EAC] Integrity violation: {0}", _eventArgs.Message);
                break;
        }

        // eacViolation is never cleared in this class, so after one violation IsAntiCheatEnabled
        // stays false.
        if (violation)
        {
            eacViolation = true;
            // A newline is added only when there is text already, e.g. "IntegrityViolation:
            // details" then a new line with the localized suffix.
            if (!string.IsNullOrEmpty(message))
                message += "\n";
            message += Localization.Get("eacUnableToPlayOnProtected");

            // Without a game manager or window manager the violation is only logged.
            if (GameManager.Instance != null)
            {
                var uiWindowManager = LocalPlayerUI.primaryUI.windowManager;
                if (uiWindowManager != null)
                    (uiWindowManager.GetWindow(XUiC_MessageBoxWindowGroup.ID).Controller as XUiC_MessageBoxWindowGroup).
                        ShowMessage(title, message, XUiC_MessageBoxWindowGroup.MessageBoxTypes.OK);
            }
        }
    }

    public bool IsAntiCheatEnabled()
    {
        // All three must hold: runtime active, launch succeeded, no violation latched.
        return Runtime.IsActive() && eacClientInitOk && !eacViolation;
    }

    public bool IsAntiCheatUsedOnServer()
    {
        // False when this instance is not a client or has no server info yet.
        return ConnectionManager.Instance.IsClient &&
               ConnectionManager.Instance.LastGameServerInfo != null &&
               ConnectionManager.Instance.LastGameServerInfo.GetValue(GameInfoBool.EACEnabled);
    }


    public void OnConnectingToServer()
    {
        if (Runtime.Initialized)
        {
            Log.Out("[EAC] Connected to game server");
            // The connection state is reset both on connect and on disconnect.
            Runtime.ConnectionReset();
            connectedToServer = true;
        }
    }

    public void OnDisconnectedFromServer()
    {
        if (Runtime.Initialized)
        {
            Log.Out("[EAC] Disconnected from game server");
            Runtime.ConnectionReset();
        }

        // Cleared even when the runtime never initialized, so Update and ProtectStream stop in
        // either case.
        connectedToServer = false;
    }

    public void PushMessage(byte[] _data)
    {
        if (Runtime.Initialized)
        {
            if (debugEac)
                Log.Out("[EAC] PushNetworkMessage (len={0})", _data.Length);
            // The whole array is handed over; when the runtime is not initialized the payload is
            // dropped with a warning.
            Runtime.PushNetworkMessage(_data, _data.Length);
        }
        else
            Log.Warning("[EAC] Received EAC package but EAC was not initialized");
    }

    /// <summary>
    /// Maps the five report categories from integer value to name; EACServer.ReportPlayer casts
    /// such an integer back to the enum.
    /// </summary>
    public static Dictionary<int, string> GetPlayerReportCategories()
    {
        var categories = new Dictionary<int, string>();
        categories.Add((int)EasyAntiCheat.Server.Scout.PlayerReportCategory.Aimbot, EasyAntiCheat.Server.Scout.PlayerReportCategory.Aimbot.ToStringCached());
        categories.Add((int)EasyAntiCheat.Server.Scout.PlayerReportCategory.ESP, EasyAntiCheat.Server.Scout.PlayerReportCategory.ESP.ToStringCached());
        categories.Add((int)EasyAntiCheat.Server.Scout.PlayerReportCategory.SpeedHack, EasyAntiCheat.Server.Scout.PlayerReportCategory.SpeedHack.ToStringCached());
        categories.Add((int)EasyAntiCheat.Server.Scout.PlayerReportCategory.QueueBreaker, EasyAntiCheat.Server.Scout.PlayerReportCategory.QueueBreaker.ToStringCached());
        categories.Add((int)EasyAntiCheat.Server.Scout.PlayerReportCategory.macro, EasyAntiCheat.Server.Scout.PlayerReportCategory.macro.ToStringCached());

        return categories;
    }


    // internals
    protected void Update()
    {
        if (connectedToServer)
        {
            Runtime.PollStatus();
            // Drains the runtime's queue each frame until PopMessages returns false, sending each
            // message to the server with its length.
            for (byte[] data; PopMessages(out data, out int length); )
            {
                ConnectionManager.Instance.SendToServer(NetPackageManager.GetPackage<NetPackageEAC>().
                    Setup(length, data), _onlyClientsAttachedToAnEntity: false);
            }
        }
    }

    /// <summary>
    /// In debug mode successful pops are always logged. Empty pops are counted and logged when the
    /// count reaches 100 or when the 10-second deadline has passed; logging resets the count and
    /// moves the deadline. Example: one empty pop per frame at 60 fps reaches 100 after about 1.7
    /// s, so a line appears about that often.
    /// </summary>
    protected bool PopMessages(out byte[] _buffer, out int _length)
    {
        bool ret = Runtime.PopNetworkMessage(out _buffer, out _length);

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
                Log.Out("[EAC] PopNetworkMessage (result={0}, len={1}); false outputs skipped={2}", ret, ret ? _length : -1,
                    debugEacFalseCount);
                debugEacFalseCount = 0;
                debugEacNextOutput = Time.time + 10;
            }
        }

        return ret;
    }

    public bool ProtectStream(MemoryStream _stream, long _startOffset)
    {
        if (connectedToServer && netProtect != null)
        {
            // The same stream and offset serve as source and destination, so the data is encrypted
            // in place.
            var result = netProtect.ProtectMessage(_stream, _startOffset, _stream, _startOffset);

            if (!result)
            {
                Log.Error($"[EAC] Protect: Client: Failed encrypting stream, ProtectResult: {result}");
            }

            return result;
        }

        // Returns false while not connected or before a handle exists.
        return false;
    }

    public bool UnprotectStream(MemoryStream _stream, long _startOffset)
    {
        // Unlike ProtectStream, this only needs the handle, not an active connection.
        if (netProtect != null)
        {
            var result = netProtect.UnprotectMessage(_stream, _startOffset, _stream, _startOffset);

            if (!result)
            {
                Log.Error($"[EAC] Protect: Client: Failed decrypting stream, UnprotectResult: {result}");
            }

            return result;
        }

        return false;
    }
}
