/*
 * Loads the file on the first lookup only; a missing key returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Texts by key from Localization.txt ("key=text" lines) beside the program.</summary>
public static class Localization
{
    private static Dictionary<string, string> texts;

    public static string Get(string _key)
    {
        // A line without '=' or a repeated key throws here, leaving texts null for the next call.
        texts ??= File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Localization.txt"))
            .Select(_line => _line.Split('=', 2)).ToDictionary(_pair => _pair[0], _pair => _pair[1]);
        return texts.TryGetValue(_key, out string text) ? text : _key;
    }
}
