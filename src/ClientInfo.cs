// There is no network transport in this build: SendPackage hands the package to the player's side in
// the same process.

/// <summary>A player as the host sees it.</summary>
public class ClientInfo
{
    public string playerId;
    public string ownerId;
    public string ip;
    public string playerName;

    public void SendPackage(NetPackage _package)
    {
        _package.ProcessOnClient();
    }

    public override string ToString() => $"'{playerName}' (id={playerId}, owner={ownerId}, ip={ip})";
}
