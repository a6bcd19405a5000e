/// <summary>The running game. Its Instance is set when the engine creates it.</summary>
public class GameManager : SingletonMonoBehaviour<GameManager>
{
    public static bool IsDedicatedServer => GameUtils.GetLaunchArgument("dedicated") != null;
}
