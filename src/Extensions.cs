/*
 * Adds a case-insensitive ordinal string comparison and enum naming that caches each value's name
 * in a thread-safe dictionary.
 */
using System;
using System.Collections.Concurrent;

public static class Extensions
{
    private static readonly ConcurrentDictionary<Enum, string> enumNames = new ConcurrentDictionary<Enum, string>();

    public static bool EqualsCaseInsensitive(this string _s, string _other) => string.Equals(_s, _other, StringComparison.OrdinalIgnoreCase);

    public static string ToStringCached(this Enum _value) => enumNames.GetOrAdd(_value, _v => _v.ToString());
}
