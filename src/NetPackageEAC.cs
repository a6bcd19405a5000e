using System;

/// <summary>An anti-cheat runtime message, handed to the anti-cheat side where it arrives.</summary>
public class NetPackageEAC : NetPackage
{
    private byte[] data;

    public NetPackageEAC Setup(int _length, byte[] _data)
    {
        data = _data.AsSpan(0, _length).ToArray();
        return this;
    }

    public override void ProcessOnServer(ClientInfo _sender) => EACServer.Instance.PushMessage(_sender, data);

    public override void ProcessOnClient() => EACClient.Instance.PushMessage(data);
}
