using System;

public static class GameUtils
{
    public enum EKickReason
    {
        EacViolation,
        EacBan,
    }

    /// <summary>Why a player is kicked, for the kick delegate's receiver.</summary>
    public record KickPlayerData(EKickReason reason, int apiResponseEnum, DateTime banUntil, string customReason);

    /// <summary>The value of "-name=value" on the command line, "" for a bare "-name", null when absent.</summary>
    public static string GetLaunchArgument(string _name)
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.EqualsCaseInsensitive("-" + _name))
                return "";
            if (arg.StartsWith("-" + _name + "=", StringComparison.OrdinalIgnoreCase))
                return arg.Substring(_name.Length + 2);
        }

        return null;
    }
}
