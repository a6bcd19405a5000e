/// <summary>
/// Kick callback: the client to remove and its GameUtils.KickPlayerData.
/// </summary>
public delegate void KickPlayerDelegate(ClientInfo _client, GameUtils.KickPlayerData _kickData);
