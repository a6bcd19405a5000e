// There is no network transport in this build: the player's machine and the host run in one process,
// and a package sent here is delivered to the other side at once.

/// <summary>The connections of this machine: the players on the host, and this player's link to a host.</summary>
public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public readonly ClientInfoCollection Clients = new ClientInfoCollection();

    public bool IsClient;
    public GameServerInfo LastGameServerInfo;

    /// <summary>How the host sees this machine's player while it is connected.</summary>
    public ClientInfo LocalPlayerOnServer;

    public void SendToServer(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false)
    {
        _package.ProcessOnServer(LocalPlayerOnServer);
    }
}
