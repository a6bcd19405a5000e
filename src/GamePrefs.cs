using System;
using System.IO;

/// <summary>The host's settings from GamePrefs.txt ("name=value" lines) beside the program, read at each call.</summary>
public static class GamePrefs
{
    public static bool GetBool(EnumGamePrefs _pref)
    {
        foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "GamePrefs.txt")))
        {
            string[] pair = line.Split('=', 2);
            if (pair[0].Trim() == _pref.ToStringCached())
                return bool.Parse(pair[1]);
        }

        return false;
    }
}
