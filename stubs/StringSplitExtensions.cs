// Supplies the string.Split(string ...) overloads that .NET Core has and .NET Framework 4.8
// lacks, so the program's calls such as text.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)
// build for net48. Each one hands on to the framework's Split(string[], ...) overloads.
using System;

namespace GarteNix
{
    internal static class StringSplitExtensions
    {
        public static string[] Split(this string text, string separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.None);
        }

        public static string[] Split(this string text, string separator, StringSplitOptions options)
        {
            return text.Split(new[] { separator }, options);
        }

        public static string[] Split(this string text, string separator, int count, StringSplitOptions options)
        {
            return text.Split(new[] { separator }, count, options);
        }
    }
}
