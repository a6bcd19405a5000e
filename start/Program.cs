// The start: plays the engine's part for EACClient and EACServer. It creates the behaviours through the
// engine stand-in, runs engine frames, and calls their public members for one command a line.
using System;
using System.IO;
using System.Linq;
using EasyAntiCheat.Client;
using EasyAntiCheat.Client.Hydra;
using EasyAntiCheat.Server;
using UnityEngine;

public class Program : IDisposable
{
    private const string Usage = "usage: connect NAME | disconnect | frames N | status | protect TEXT | categories | " +
        "report GUID REASON MESSAGE... | ban GUID [DATE] | statechange TYPE MESSAGE... | quit (protect and report need a player connected)";

    public readonly ConnectionManager Connections;
    public readonly EACServer Server;
    public readonly EACClient Client;
    public ClientInfo Player;

    /// <summary>
    /// Reads until input ends or a trimmed line is quit; the using block then disposes the program.
    /// </summary>
    public static void Main()
    {
        using var program = new Program();
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit"; )
            program.Run(line);
    }

    public Program()
    {
        MonoBehaviour.Create<GameManager>();
        LocalPlayerUI.primaryUI = new LocalPlayerUI();
        Connections = MonoBehaviour.Create<ConnectionManager>();
        Server = MonoBehaviour.Create<EACServer>();
        Client = MonoBehaviour.Create<EACClient>();
        // The kick callback prints and then disconnects whatever Player is current, whichever
        // client it was passed.
        Server.OnStartAsServer(_client => Console.WriteLine($"Authenticated: {_client}"), (_client, _data) =>
        {
            Console.WriteLine($"Kicked: {_client} {_data}");
            Disconnect();
        });
    }

    public void Run(string _line)
    {
        // Repeated spaces give no empty words; an empty line gives none, so words[0] throws
        // IndexOutOfRangeException and the usage prints.
        string[] words = _line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // Words from the third on, used as ban's date and statechange's message: "statechange
            // IntegrityViolation files changed" gives "files changed".
            string rest = string.Join(' ', words.Skip(2));
            switch (words[0])
            {
                case "connect": Connect(words[1]); break;
                case "disconnect": Disconnect(); break;
                case "frames": Frames(int.Parse(words[1])); break;
                case "status":
                    Console.WriteLine($"IsAntiCheatEnabled: {Client.IsAntiCheatEnabled()}, IsAntiCheatUsedOnServer: {Client.IsAntiCheatUsedOnServer()}");
                    break;
                case "protect": Protect(Connected(), string.Join(' ', words.Skip(1))); break;
                case "categories":
                    foreach (var (number, name) in EACClient.GetPlayerReportCategories())
                        Console.WriteLine($"{number} {name}");
                    break;
                // Words are GUID, reason number, then the message from the fourth word on; the
                // number is not checked against the categories here.
                case "report": Server.ReportPlayer(Connected(), words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3))); break;
                // Without a date the ban end is null, which the ban table treats as permanent; a
                // date is parsed from all words after the GUID.
                case "ban": Service.Bans[words[1]] = words.Length > 2 ? DateTime.Parse(rest) : null; break;
                // Case is ignored, and an unknown name makes Enum.Parse throw ArgumentException,
                // which prints the usage.
                case "statechange": Runtime.RaiseStateChange(Enum.Parse<StateChangeType>(words[1], true), rest); break;
                default: throw new FormatException();
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            Console.WriteLine(Usage);
        }

        // Five frames run after every line, even a rejected one, so frame-driven work such as the
        // handshake can advance before the next command.
        Frames(5);
    }

    public void Frames(int _count)
    {
        for (int i = 0; i < _count; i++)
            MonoBehaviour.Frame();
    }

    /// <summary>
    /// A second connect replaces Player without freeing the first, which stays listed; the server
    /// info copies the server's EAC setting before the client is told of the connection.
    /// </summary>
    private void Connect(string _name)
    {
        Player = new ClientInfo { playerId = _name, ownerId = "owner_" + _name, ip = "127.0.0.1", playerName = _name };
        Connections.Clients.List.Add(Player);
        Connections.LocalPlayerOnServer = Player;
        Server.RegisterUser(Player);
        Connections.IsClient = true;
        Connections.LastGameServerInfo = new GameServerInfo();
        Connections.LastGameServerInfo.SetValue(GameInfoBool.EACEnabled, Server.EacEnabled());
        Client.OnConnectingToServer();
    }

    /// <summary>
    /// Runs with Player null too, passing null on to FreeUser and the list removal.
    /// </summary>
    private void Disconnect()
    {
        Client.OnDisconnectedFromServer();
        Server.FreeUser(Player);
        Connections.Clients.List.Remove(Player);
        Connections.IsClient = false;
        Player = null;
    }

    /// <summary>
    /// Throwing FormatException routes a command that needs a player into the usage message.
    /// </summary>
    private ClientInfo Connected() => Player ?? throw new FormatException();

    /// <summary>
    /// The four-byte "HDR:" prefix matches the offset 4 given to every call; each call rewrites the
    /// same stream, so each printed line shows it after that step.
    /// </summary>
    private void Protect(ClientInfo _player, string _text)
    {
        var stream = new MemoryStream();
        stream.Write("HDR:"u8);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(_text));
        Show("EACClient.ProtectStream", Client.ProtectStream(stream, 4), stream);
        Show("EACServer.UnprotectStream", Server.UnprotectStream(_player, stream, 4), stream);
        Show("EACServer.ProtectStream", Server.ProtectStream(_player, stream, 4), stream);
        Show("EACClient.UnprotectStream", Client.UnprotectStream(stream, 4), stream);
    }

    /// <summary>
    /// Bytes outside printable ASCII (32 to 126) print as '.', keeping transformed data on one
    /// line.
    /// </summary>
    private static void Show(string _call, bool _result, MemoryStream _stream) =>
        Console.WriteLine($"{_call}: {_result} \"{string.Concat(_stream.ToArray().Select(_b => _b is >= 32 and < 127 ? (char)_b : '.'))}\"");

    /// <summary>Quit: the engine destroys the behaviours, so EACClient releases and EACServer stops.</summary>
    public void Dispose()
    {
        MonoBehaviour.Destroy(Client);
        MonoBehaviour.Destroy(Server);
        MonoBehaviour.Destroy(Connections);
        MonoBehaviour.Destroy(GameManager.Instance);
    }
}
