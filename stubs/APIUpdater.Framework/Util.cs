// Replacement of the host's updater framework: utilities.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace APIUpdater.Framework.Util;

public record SourcePosition(int Line, int Column);

/// <summary>Includes its end: [c, c] is one character.</summary>
public record SourceRange(SourcePosition Start, SourcePosition End);

public static class StringExtensions
{
    public static string With(this string format, params object[] args) => string.Format(format, args);

    public static string NormalizeForStringFormat(this string text) => text.Replace("{", "{{").Replace("}", "}}");

    /// <summary>The given assemblies and, recursively, those they reference that lie beside them.</summary>
    public static IEnumerable<string> CollectAssemblyReferencesAndDependencies(this IEnumerable<string> paths)
    {
        var collected = new List<string>();
        void Collect(string path)
        {
            if (collected.Contains(path = Path.GetFullPath(path))) return;
            collected.Add(path);
            foreach (var reference in Assembly.LoadFrom(path).GetReferencedAssemblies())
                if (File.Exists(Path.Combine(Path.GetDirectoryName(path), reference.Name + ".dll")))
                    Collect(Path.Combine(Path.GetDirectoryName(path), reference.Name + ".dll"));
        }
        foreach (var path in paths) Collect(path);
        return collected;
    }
}

public static class Utils
{
    /// <summary>Where the trailing run of removed arguments starts: the count when the last argument is kept.</summary>
    public static int StartIndexForSequentialArgumentsRemoval(int argumentCount, IEnumerable<int> removals)
    {
        var start = argumentCount;
        while (removals.Contains(start - 1)) start--;
        return start;
    }
}
