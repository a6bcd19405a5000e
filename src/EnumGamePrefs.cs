/// <summary>
/// Game preference keys; only the anti-cheat switch is defined.
/// </summary>
public enum EnumGamePrefs
{
    EACEnabled,
}
