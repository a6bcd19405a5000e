/// <summary>A message between a player's machine and the host, handled where it arrives.</summary>
public abstract class NetPackage
{
    public abstract void ProcessOnServer(ClientInfo _sender);

    public abstract void ProcessOnClient();
}
