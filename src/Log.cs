using System;

/// <summary>The game log: one line a call on standard output, with a timestamp and the level.</summary>
public static class Log
{
    public static void Out(string _format, params object[] _args) => Write("INF", _format, _args);

    public static void Warning(string _format, params object[] _args) => Write("WRN", _format, _args);

    public static void Error(string _format, params object[] _args) => Write("ERR", _format, _args);

    private static void Write(string _level, string _format, object[] _args)
    {
        // A text without arguments is written as it is, so braces in it need no escaping.
        string text = _args.Length == 0 ? _format : string.Format(_format, _args);
        Console.WriteLine($"{DateTime.Now:yyyy-MM-ddTHH:mm:ss} {_level} {text}");
    }
}
