/// <summary>
/// Boolean server-info keys; only the anti-cheat flag is defined.
/// </summary>
public enum GameInfoBool
{
    EACEnabled,
}
