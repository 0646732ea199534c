/*
 * Reads each file named on the command line, updates them together with a fixed set of Unity API
 * changes, and prints each result after a "--- name" header. Host turns dotted names into type and
 * member specs, builds the configuration from them, and runs the updater in passes, each pass
 * taking the previous pass's output as its input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;

foreach (var result in Host.Update(Host.Configuration(), args.Select(path => new SourceFile(path, File.ReadAllText(path)))))
{
    Console.WriteLine("--- " + result.FileName);
    Console.Write(result.Contents);
}

/// <summary>
/// The host's part: one configuration entry per job, and passes until the updater asks for no more (5 at most).
/// Log messages go to standard error.
/// </summary>
public static class Host
{
    /// <summary>
    /// Splits at the last dot, so "UnityEngine.Experimental.Director.Playable" gives namespace
    /// "UnityEngine.Experimental.Director" and name "Playable"; the name needs at least one dot,
    /// since with none the range [..-1] throws.
    /// </summary>
    public static TypeSpec Type(string qualifiedName)
    {
        var dot = qualifiedName.LastIndexOf('.');
        return new TypeSpec(qualifiedName[..dot], qualifiedName[(dot + 1)..]);
    }

    /// <summary>
    /// The text after the last dot is the member name and the rest goes through Type, so
    /// "UnityEngine.Transform.FindChild" gives FindChild of UnityEngine.Transform; giving no
    /// parameter types passes null rather than an empty array.
    /// </summary>
    public static MemberReferenceSpec Member(string qualifiedName, params string[] parameterTypes)
    {
        var dot = qualifiedName.LastIndexOf('.');
        return new MemberReferenceSpec(Type(qualifiedName[..dot]), qualifiedName[(dot + 1)..], parameterTypes.Length == 0 ? null : parameterTypes);
    }

    public static ConfigurationProvider Configuration() => new()
    {
        MoveToNamespace = [new(Type("UnityEngine.Experimental.Director.Playable"), "UnityEngine.Playables", false)],
        PropertiesToReplace = [new(Member("UnityEngine.Component.rigidbody"), "Rigidbody")],
        MemberReferencesToReplace =
        [
            new(Member("UnityEngine.Transform.FindChild"), Member("UnityEngine.Transform.Find")),
            new(Member("UnityEngine.Application.LoadLevel"), Member("UnityEngine.SceneManagement.SceneManager.LoadScene"))
        ],
        MethodRetargets = [new(Member("UnityEngine.GameObject.SampleAnimation"), Member("UnityEngine.AnimationClip.SampleAnimation"))],
        TypesToReplace = [new(Type("UnityEngine.ParticleEmitter"), Type("UnityEngine.ParticleSystem"))],
        StringBasedMethodsToReplace = [Member("UnityEngine.GameObject.AddComponent")],
        MemberReferencesToRemove = [Member("UnityEngine.Rigidbody.sleepVelocity")],
        MethodSignatureChanges = [new(Member("UnityEngine.Screen.SetResolution", "System.Int32", "System.Int32", "System.Int32"), [2], false)]
    };

    public static List<SourceFile> Update(IConfigurationProvider configuration, IEnumerable<SourceFile> scripts)
    {
        var updater = new BooUpdater.BooUpdater(configuration);
        var references = new[] { Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll") };
        var results = scripts.ToList();
        // Pass 1 always runs, and RequiresMorePasses is checked only before each later pass, so if
        // every pass asks for more, passes 1 to 5 run and the request after pass 5 is ignored.
        for (var pass = 1; pass == 1 || updater.RequiresMorePasses && pass <= 5; pass++)
            results = updater.Update(results, [], references).ToList();
        return results;
    }
}
