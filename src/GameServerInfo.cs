using System.Collections.Generic;

/// <summary>What a host advertises to the players that connect.</summary>
public class GameServerInfo
{
    private readonly Dictionary<GameInfoBool, bool> bools = new Dictionary<GameInfoBool, bool>();

    public bool GetValue(GameInfoBool _key) => bools.TryGetValue(_key, out bool value) && value;

    public void SetValue(GameInfoBool _key, bool _value) => bools[_key] = _value;
}
