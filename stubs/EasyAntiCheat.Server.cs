// Stand-in for the anti-cheat SDK's server library and the service behind it, which can't be had
// here: a small handshake with a random session key per player, bans kept by player GUID, stream
// protection keyed by the session key, the library's log and the player report service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EasyAntiCheat.Server;
using EasyAntiCheat.Server.Hydra.NetProtect;

namespace EasyAntiCheat
{
    /// <summary>What both sides of the stand-in share: the handshake's messages and the stream transform.</summary>
    internal static class Protocol
    {
        public const byte Challenge = 1, Answer = 2;
        public const byte ToServer = 0, ToClient = 1;

        public static byte[] Proof(byte[] _key) => SHA256.HashData(_key);

        /// <summary>XORs the bytes from the offset with a keystream of the session key and the direction,
        /// so the same call restores them, and only the other side's call matches this side's.</summary>
        public static bool Transform(byte[] _key, byte _direction, MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset)
        {
            if (_key == null)
                return false;
            byte[] bytes = _source.ToArray()[(int)_sourceOffset..];
            byte[] pad = null;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i % 32 == 0)
                    pad = SHA256.HashData([.. _key, _direction, .. BitConverter.GetBytes(i / 32)]);
                bytes[i] ^= pad[i % 32];
            }
            _destination.Position = _destinationOffset;
            _destination.Write(bytes);
            return true;
        }
    }
}

namespace EasyAntiCheat.Server
{
    public enum LogLevel { None, Error, Warning, Info, Verbose, Unhandled }

    public enum ClientStatus { ClientAuthenticated, ClientViolation, ClientBanned }

    public enum PlayerRegisterFlags { None }

    public static class Log
    {
        private static Action<LogLevel, string> output = (_level, _text) => Console.WriteLine(_text);

        public static LogLevel Level { get; set; } = LogLevel.Info;
        public static string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

        public static void SetOut(Action<LogLevel, string> _output) => output = _output;

        /// <summary>One line of the library's own, dropped when its level is above Level.</summary>
        public static void Write(LogLevel _level, string _text)
        {
            if (_level <= Level)
                output(_level, (TimestampFormat == null ? "" : DateTime.Now.ToString(TimestampFormat) + " ") + _text);
        }
    }

    /// <summary>The anti-cheat service: bans by player GUID, each with its end (null: permanent).</summary>
    public static class Service
    {
        public static readonly Dictionary<string, DateTime?> Bans = new Dictionary<string, DateTime?>();
    }
}

namespace EasyAntiCheat.Server.Hydra
{
    public class ClientStatusUpdate<TClient>
    {
        public TClient Client { get; init; }
        public ClientStatus Status { get; init; }
        public bool RequiresKick { get; init; }
        public string Message { get; init; }
        internal DateTime? BanEnd { get; init; }

        public bool IsBanned(out DateTime? _end)
        {
            _end = BanEnd;
            return Status == ClientStatus.ClientBanned;
        }
    }

    public class EasyAntiCheatServer<TClient> : INetProtect<TClient>, IDisposable
    {
        /// <summary>HandleClientUpdates calls a player has to answer the challenge.</summary>
        private const int AnswerTimeout = 100;

        private class Session
        {
            public byte[] Key;
            public int Waited;
            public ClientStatusUpdate<TClient> Result;
            public bool Reported;
            public readonly Queue<byte[]> Outbox = new Queue<byte[]>();
        }

        private readonly Dictionary<TClient, Session> sessions = new Dictionary<TClient, Session>();
        private readonly Action<ClientStatusUpdate<TClient>> statusHandler;

        public EasyAntiCheatServer(Action<ClientStatusUpdate<TClient>> _statusHandler, string _gameName)
        {
            statusHandler = _statusHandler;
            Log.Write(LogLevel.Info, "Server started for " + _gameName);
        }

        public INetProtect<TClient> NetProtect => this;

        public void RegisterClient(TClient _client, string _playerGuid, string _ip, string _ownerGuid, string _playerName, PlayerRegisterFlags _flags)
        {
            var session = new Session { Key = RandomNumberGenerator.GetBytes(16) };
            session.Outbox.Enqueue([Protocol.Challenge, .. session.Key]);
            sessions[_client] = session;
            Log.Write(LogLevel.Info, $"Registered {_playerName} (player {_playerGuid}, owner {_ownerGuid}, ip {_ip})");

            if (Service.Bans.TryGetValue(_playerGuid, out DateTime? end) && !(end < DateTime.Now))
                session.Result = Kick(_client, ClientStatus.ClientBanned, "Banned " + (end == null ? "permanently" : "until " + end), end);
        }

        public void UnregisterClient(TClient _client)
        {
            if (!sessions.Remove(_client))
                throw new ArgumentException("Client is not registered: " + _client);
            Log.Write(LogLevel.Info, "Unregistered " + _client);
        }

        public void PushNetworkMessage(TClient _client, byte[] _data, int _length)
        {
            if (!sessions.TryGetValue(_client, out var session))
            {
                Log.Write(LogLevel.Warning, "Message from unregistered client " + _client);
                return;
            }
            if (session.Result != null)
                return;
            if (_data[0] == Protocol.Answer && _data.AsSpan(1, _length - 1).SequenceEqual(Protocol.Proof(session.Key)))
                session.Result = new ClientStatusUpdate<TClient> { Client = _client, Status = ClientStatus.ClientAuthenticated, Message = "Authenticated" };
            else
                session.Result = Kick(_client, ClientStatus.ClientViolation, "Wrong answer to the anti-cheat challenge", null);
        }

        public bool PopNetworkMessage(TClient _client, out byte[] _buffer, out int _length)
        {
            _buffer = null;
            bool popped = sessions.TryGetValue(_client, out var session) && session.Outbox.TryDequeue(out _buffer);
            _length = popped ? _buffer.Length : 0;
            return popped;
        }

        public void HandleClientUpdates()
        {
            // A copy, since the status handler may unregister the client it is told about.
            foreach (var (client, session) in sessions.ToList())
            {
                if (session.Result == null && ++session.Waited > AnswerTimeout)
                    session.Result = Kick(client, ClientStatus.ClientViolation, "No answer to the anti-cheat challenge", null);
                if (session.Result == null || session.Reported)
                    continue;
                session.Reported = true;
                var result = session.Result;
                Log.Write(result.RequiresKick ? LogLevel.Warning : LogLevel.Info, $"{client}: {result.Status} {result.Message}");
                statusHandler(result);
            }
        }

        public bool ProtectMessage(TClient _client, MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset) =>
            Protocol.Transform(KeyOf(_client), Protocol.ToClient, _source, _sourceOffset, _destination, _destinationOffset);

        public bool UnprotectMessage(TClient _client, MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset) =>
            Protocol.Transform(KeyOf(_client), Protocol.ToServer, _source, _sourceOffset, _destination, _destinationOffset);

        public void Dispose()
        {
            sessions.Clear();
            Log.Write(LogLevel.Info, "Server stopped");
        }

        private byte[] KeyOf(TClient _client) => _client is not null && sessions.TryGetValue(_client, out var session) ? session.Key : null;

        private static ClientStatusUpdate<TClient> Kick(TClient _client, ClientStatus _status, string _message, DateTime? _banEnd) =>
            new ClientStatusUpdate<TClient> { Client = _client, Status = _status, RequiresKick = true, Message = _message, BanEnd = _banEnd };
    }
}

namespace EasyAntiCheat.Server.Hydra.NetProtect
{
    public interface INetProtect<TClient>
    {
        bool ProtectMessage(TClient _client, MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset);
        bool UnprotectMessage(TClient _client, MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset);
    }
}

namespace EasyAntiCheat.Server.Scout
{
    public enum PlayerReportCategory { Aimbot, ESP, SpeedHack, QueueBreaker, macro }

    public class Scout : IDisposable
    {
        public void SendPlayerReport(string _reportedGuid, string _reporterGuid, PlayerReportCategory _category, string _message) =>
            Log.Write(LogLevel.Info, $"Player report sent: {_reportedGuid} reported by {_reporterGuid} for {_category}: {_message}");

        public void Dispose() => Log.Write(LogLevel.Info, "Report service stopped");
    }
}
