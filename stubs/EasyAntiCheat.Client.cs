// Stand-in for the anti-cheat SDK's client runtime, which can't be had here: it counts every start as
// one from the anti-cheat launcher, answers the server's challenge, keeps the session key for stream
// protection, and raises the state changes that the real runtime would detect (RaiseStateChange).
using System;
using System.Collections.Generic;
using System.IO;
using EasyAntiCheat.Client.Hydra.NetProtect;
using EasyAntiCheat.Server;

namespace EasyAntiCheat.Client
{
    public enum LoadResult { Success, Failure }

    public enum StateChangeType { None, IntegrityViolation }

    public class LoadProgressEventArgs : EventArgs
    {
    }

    public class LoadCompletedEventArgs : EventArgs
    {
        public LoadResult Status { get; init; }
        public string Message { get; init; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangeType Type { get; init; }
        public string Message { get; init; }
    }
}

namespace EasyAntiCheat.Client.Hydra
{
    public static class Runtime
    {
        private static readonly Queue<byte[]> outbox = new Queue<byte[]>();
        private static EventHandler<StateChangedEventArgs> stateChanged;
        private static byte[] sessionKey;

        /// <summary>Set by a test: the next Initialize reports a failed load.</summary>
        public static bool FailNextLoad { get; set; }

        public static bool Initialized { get; private set; }

        public static INetProtect NetProtect { get; } = new ClientNetProtect();

        public static bool IsActive() => true;

        public static void Initialize(EventHandler<StateChangedEventArgs> _stateChanged, EventHandler<LoadCompletedEventArgs> _loadCompleted,
            EventHandler<LoadProgressEventArgs> _loadProgress)
        {
            stateChanged = _stateChanged;
            _loadProgress(null, new LoadProgressEventArgs());
            Initialized = !FailNextLoad;
            _loadCompleted(null, FailNextLoad
                ? new LoadCompletedEventArgs { Status = LoadResult.Failure, Message = "The anti-cheat runtime could not be loaded" }
                : new LoadCompletedEventArgs { Status = LoadResult.Success, Message = "Anti-cheat runtime loaded" });
            FailNextLoad = false;
        }

        /// <summary>What the real runtime does when it detects something: tells the game's handler.</summary>
        public static void RaiseStateChange(StateChangeType _type, string _message) =>
            stateChanged?.Invoke(null, new StateChangedEventArgs { Type = _type, Message = _message });

        public static void PushNetworkMessage(byte[] _data, int _length)
        {
            Log.Write(LogLevel.Verbose, $"Client runtime received {_length} bytes");
            if (_data[0] != Protocol.Challenge)
                return;
            sessionKey = _data[1.._length];
            outbox.Enqueue([Protocol.Answer, .. Protocol.Proof(sessionKey)]);
        }

        public static bool PopNetworkMessage(out byte[] _buffer, out int _length)
        {
            bool popped = outbox.TryDequeue(out _buffer);
            _length = popped ? _buffer.Length : 0;
            return popped;
        }

        /// <summary>The stand-in answers each message as it arrives, so a frame leaves it nothing to do.</summary>
        public static void PollStatus()
        {
        }

        public static void ConnectionReset()
        {
            outbox.Clear();
            sessionKey = null;
        }

        public static void Release()
        {
            ConnectionReset();
            stateChanged = null;
            Initialized = false;
            Log.Write(LogLevel.Info, "Client runtime released");
        }

        private class ClientNetProtect : INetProtect
        {
            public bool ProtectMessage(MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset) =>
                Protocol.Transform(sessionKey, Protocol.ToServer, _source, _sourceOffset, _destination, _destinationOffset);

            public bool UnprotectMessage(MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset) =>
                Protocol.Transform(sessionKey, Protocol.ToClient, _source, _sourceOffset, _destination, _destinationOffset);
        }
    }
}

namespace EasyAntiCheat.Client.Hydra.NetProtect
{
    public interface INetProtect
    {
        bool ProtectMessage(MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset);
        bool UnprotectMessage(MemoryStream _source, long _sourceOffset, MemoryStream _destination, long _destinationOffset);
    }
}
