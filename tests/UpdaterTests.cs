/*
 * Tests the Boo script updater end to end. Each test feeds scripts through Host.Update, or drives
 * Resolver or BooUpdater directly, then checks the rewritten text and what was written to standard
 * error. The Update helpers redirect Console.Error into a StringWriter for one run and leave its
 * text in _log, so a log assertion must follow the call it concerns. Most scripts use the default
 * configuration; a few pass a ConfigurationProvider with their own namespace moves or signature
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using BooUpdater;
using Xunit;
using static Host;

// One class, so that no two tests swap standard error at once.
public class UpdaterTests
{
    /// <summary>
    /// Standard-error text of the most recent Update call; each call overwrites it.
    /// </summary>
    private string _log;

    /// <summary>
    /// Maps each returned file name to its new contents, with a null configuration falling back to
    /// Host's Configuration(). Scripts the updater returns nothing for are absent from the
    /// dictionary, and two results with one name would make ToDictionary throw.
    /// </summary>
    private Dictionary<string, string> Update(IConfigurationProvider configuration, params (string Name, string Text)[] scripts)
    {
        var log = new StringWriter();
        var standardError = Console.Error;
        // The finally block restores the original writer even when the run throws, and records the
        // log in either case.
        Console.SetError(log);
        try
        {
            // ToDictionary enumerates the results inside the try, so anything produced while
            // enumerating is still written to the redirected stream.
            return Host.Update(configuration ?? Configuration(), scripts.Select(script => new SourceFile(script.Name, script.Text))).ToDictionary(result => result.FileName, result => result.Contents);
        }
        finally
        {
            Console.SetError(standardError);
            _log = log.ToString();
        }
    }

    /// <summary>
    /// The script is always named Script.boo, which is why log assertions quote Script.boo
    /// positions; indexing throws if the updater dropped it.
    /// </summary>
    private string Update(string script, IConfigurationProvider configuration = null) => Update(configuration, ("Script.boo", script))["Script.boo"];

    [Fact]
    public void UpdateRunDropsBlankSourcesAndWarnsOfErrorsThatNoStepRewrites()
    {
        const string player = """
            import UnityEngine

            class Player(MonoBehaviour):
                def Start():
                    gameObject.AddComponent("NoSuchComponent")
                    Jump()
            """;
        // The whitespace-only file is expected to vanish, while Player.boo comes back exactly as
        // written.
        var results = Update(null, ("Player.boo", player), ("Empty.boo", "   \n"));

        Assert.Equal(new Dictionary<string, string> { ["Player.boo"] = player }, results);
        Assert.Contains("Player.boo' has compiler errors", _log);
        Assert.Contains("Player.boo(6,9): Unknown identifier: 'Jump'", _log);
        // Only the genuine error is reported; the AddComponent call whose name resolves to nothing
        // is left as is without a log entry.
        Assert.DoesNotContain("AddComponent", _log);
    }

    [Fact]
    public void ResolverTakesTheFirstAssemblyThatDefinesTheName()
    {
        // A second assembly defining the same full name makes lookup order, not which type is
        // real, decide the result.
        var twin = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Twin"), AssemblyBuilderAccess.Run);
        var twinType = twin.DefineDynamicModule("Twin").DefineType("UnityEngine.Rigidbody", TypeAttributes.Public).CreateType();
        var resolver = new Resolver();
        resolver.Assemblies.Add(typeof(UnityEngine.Rigidbody).Assembly);
        resolver.Assemblies.Add(twin);

        Assert.Same(typeof(UnityEngine.Rigidbody), resolver.ResolveType("UnityEngine.Rigidbody"));
        Assert.Null(resolver.ResolveType("UnityEngine.NoSuchType"));
        // Moving the twin to the front must change the answer, so the list is searched in order on
        // each call rather than an earlier result being reused.
        resolver.Assemblies.Insert(0, twin);
        Assert.Same(twinType, resolver.ResolveType("UnityEngine.Rigidbody"));
    }

    /// <summary>
    /// Playable appears as a bare type, in a declaration, fully qualified under its old namespace,
    /// and as a parameter name in Count, which must not be touched.
    /// </summary>
    private const string Cutscene = """
        import UnityEngine
        import UnityEngine.Experimental.Director

        class Cutscene(MonoBehaviour):
            def Play(p as Playable):
                q as Playable = Playable()
                UnityEngine.Experimental.Director.Playable.Create()
            def Count(Playable as int):
                return Playable
        """;

    /// <summary>
    /// The old import line becomes blank once nothing needs it, and moved types are written fully
    /// qualified because UnityEngine.Playables is not imported.
    /// </summary>
    [Fact]
    public void MovedTypesAreRewrittenAndTheirOldImportRemoved() => Assert.Equal("""
        import UnityEngine


        class Cutscene(MonoBehaviour):
            def Play(p as UnityEngine.Playables.Playable):
                q as UnityEngine.Playables.Playable = UnityEngine.Playables.Playable()
                UnityEngine.Playables.Playable.Create()
            def Count(Playable as int):
                return Playable
        """, Update(Cutscene));

    /// <summary>
    /// A DirectorPlayer parameter keeps one type of the old namespace in use, so its import must
    /// survive.
    /// </summary>
    [Fact]
    public void AnImportStaysWhileATypeOfItsNamespaceIsUsed() =>
        Assert.StartsWith("import UnityEngine\nimport UnityEngine.Experimental.Director\n", Update(Cutscene.Replace("p as Playable", "p as Playable, d as DirectorPlayer")));

    [Fact]
    public void AForcedPassIsKeptAfterALaterChangeThatNeedsNone()
    {
        // Two moves, the first with its flag true and the second false; RequiresMorePasses must
        // still be true after both apply.
        var updater = new BooUpdater.BooUpdater(new ConfigurationProvider { MoveToNamespace = [new(Type("UnityEngine.Experimental.Director.Playable"), "A", true), new(Type("UnityEngine.Experimental.Director.DirectorPlayer"), "A", false)] });
        updater.Update([new("Script.boo", Cutscene + "\n        d as DirectorPlayer")], [], [typeof(UnityEngine.Object).Assembly.Location]);
        Assert.True(updater.RequiresMorePasses);
    }

    /// <summary>
    /// Tabs in both input and expected text check that indentation is kept; each receiver form
    /// (self, bare, another component) stays in front of GetComponent.
    /// </summary>
    [Fact]
    public void DeprecatedPropertiesBecomeGetComponentCallsInTabIndentedScripts() => Assert.EndsWith("""
                self.GetComponent[of Rigidbody]().mass = 2
                GetComponent[of Rigidbody]().mass = 3
                body as Rigidbody = transform.GetComponent[of Rigidbody]()
        """.Replace("    ", "\t"), Update("""
        import UnityEngine

        class Mover(MonoBehaviour):
            def Start():
                self.rigidbody.mass = 2
                rigidbody.mass = 3
                body as Rigidbody = transform.rigidbody
        """.Replace("    ", "\t")));

    [Fact]
    public void GetComponentIsQualifiedWithoutItsImportAndTheScriptsOwnFieldIsLeft()
    {
        // Without an import of UnityEngine the generic argument is fully qualified, and
        // self.rigidbody is the script's own int field, so it is neither rewritten nor logged.
        Assert.EndsWith("""
                    self.rigidbody = 4
                    transform.GetComponent[of UnityEngine.Rigidbody]().mass = 1
            """, Update("""
            class Lifter(UnityEngine.MonoBehaviour):
                rigidbody as int
                def Start():
                    self.rigidbody = 4
                    transform.rigidbody.mass = 1
            """));
        Assert.DoesNotContain("rigidbody", _log);
    }

    private const string Loader = """
        import UnityEngine

        class Loader(MonoBehaviour):
            def Start(clip as AnimationClip, go as GameObject):
                hand = transform.FindChild("Hand")
                Application.LoadLevel(1)
                gameObject.SampleAnimation(clip, 1)
                go.SampleAnimation(clip, 2)
                f = go.SampleAnimation
                Screen.SetResolution(640, go.SampleAnimation)
        """;

    /// <summary>
    /// Find keeps its receiver, while LoadLevel moves to a class whose namespace is not imported
    /// and so is written fully qualified.
    /// </summary>
    [Fact]
    public void MemberReferencesAreReplacedWithTheirTypeQualifiedAsRequired() => Assert.Contains("""
                hand = transform.Find("Hand")
                UnityEngine.SceneManagement.SceneManager.LoadScene(1)
        """, Update(Loader));

    /// <summary>
    /// The clip becomes the receiver and the former receiver takes its place:
    /// gameObject.SampleAnimation(clip, 1) turns into clip.SampleAnimation(gameObject, 1).
    /// </summary>
    [Fact]
    public void MethodsAreRetargetedToTheirFirstArgument() => Assert.Contains("""
                clip.SampleAnimation(gameObject, 1)
                clip.SampleAnimation(go, 2)
        """, Update(Loader));

    [Fact]
    public void AMethodReferenceThatIsNoCallIsOnlyReported()
    {
        // Both references stay untouched; position 9,16 is the line of the assignment to f and the
        // column where SampleAnimation starts.
        Assert.EndsWith("        f = go.SampleAnimation\n        Screen.SetResolution(640, go.SampleAnimation)", Update(Loader));
        Assert.Contains("Script.boo(9,16): 'f = go.SampleAnimation' is not a method call", _log);
    }

    /// <summary>
    /// The fully qualified reference stays fully qualified while the short ones stay short.
    /// </summary>
    [Fact]
    public void TypeReferencesAreReplacedAsTheyWereWritten() => Assert.EndsWith("""
            def Start(other as ParticleSystem):
                emitter as ParticleSystem = GetComponent[of ParticleSystem]()
                copy as UnityEngine.ParticleSystem = other
        """, Update("""
        import UnityEngine

        class Sparks(MonoBehaviour):
            def Start(other as ParticleEmitter):
                emitter as ParticleEmitter = GetComponent[of ParticleEmitter]()
                copy as UnityEngine.ParticleEmitter = other
        """));

    /// <summary>
    /// The result is short only where the string was short, and the moved Playable gets its new
    /// namespace.
    /// </summary>
    [Fact]
    public void StringBasedAddComponentCallsBecomeGenericCalls() => Assert.EndsWith("""
                gameObject.AddComponent[of Rigidbody]()
                gameObject.AddComponent[of Transform]()
                gameObject.AddComponent[of UnityEngine.Playables.Playable]()
        """, Update("""
        import UnityEngine

        class Builder(MonoBehaviour):
            def Start():
                gameObject.AddComponent("Rigidbody")
                gameObject.AddComponent("UnityEngine.Transform")
                gameObject.AddComponent("UnityEngine.Experimental.Director.Playable")
        """));

    /// <summary>
    /// A static final string is followed to its value, so it works like a literal.
    /// </summary>
    [Fact]
    public void AddComponentTakesAStringConstantAndLeavesANameThatResolvesToNothing() => Assert.EndsWith("""
                gameObject.AddComponent[of Rigidbody]()
                gameObject.AddComponent("NoSuchComponent")
        """, Update("""
        import UnityEngine

        class Builder(MonoBehaviour):
            static final BodyName = "Rigidbody"
            def Start():
                gameObject.AddComponent(BodyName)
                gameObject.AddComponent("NoSuchComponent")
        """));

    /// <summary>
    /// sleepVelocity has no replacement, so its whole statement becomes pass and the next statement
    /// is untouched.
    /// </summary>
    [Fact]
    public void StatementsReferringToRemovedMembersBecomePass() => Assert.EndsWith("""
                pass
                body.mass = 2
        """, Update("""
        import UnityEngine

        class Sleeper(MonoBehaviour):
            def Start(body as Rigidbody):
                body.sleepVelocity = 1
                body.mass = 2
        """));

    /// <summary>
    /// The three-int overload, shared by the tests below to configure signature changes.
    /// </summary>
    private static readonly MemberReferenceSpec SetResolution = Member("UnityEngine.Screen.SetResolution", "System.Int32", "System.Int32", "System.Int32");

    /// <summary>
    /// Passes a literal third argument, a call as third argument, and the method as a delegate;
    /// dropping Rate() outright would lose its call.
    /// </summary>
    private const string Display = """
        import UnityEngine

        class Display(MonoBehaviour):
            def Start():
                Screen.SetResolution(640, 480, 60)
                Screen.SetResolution(640, 480, Rate())
                f = Screen.SetResolution

            def Rate() as int:
                return 60
        """;

    [Fact]
    public void RemovedArgumentsKeepTheirSideEffects()
    {
        // The literal just disappears, while Rate() is hoisted into a variable named from the
        // method and the call's position: in SetResolution_6_44, 6 is the script line and 44 the
        // column of the opening parenthesis of Rate().
        var expected = Display.Replace("480, 60)", "480)").Replace("Screen.SetResolution(640, 480, Rate())", "SetResolution_6_44 = Rate(); Screen.SetResolution(640, 480)");
        Assert.Equal(expected, Update(Display));
        // Column 20 is where SetResolution starts in the assignment to f.
        Assert.Contains("Script.boo(7,20): delegates to method 'UnityEngine.Screen.SetResolution' cannot be automatically updated", _log);
        // Removing only index 1 drops the zero-based second argument, 480, leaving (640, Rate()).
        Assert.Contains("(640, Rate())", Update(Display, new ConfigurationProvider { MethodSignatureChanges = [new(SetResolution, [1], false)] }));
    }

    [Fact]
    public void ARunOfRemovedArgumentsGivesItsVariablesInOrder()
    {
        // The three-int overload loses indices 1 and 2 and the two-int one loses 0 and 1, so a
        // two-argument call ends with no arguments.
        var configuration = new ConfigurationProvider { MethodSignatureChanges = [new(SetResolution, [1, 2], false), new(Member("UnityEngine.Screen.SetResolution", "System.Int32", "System.Int32"), [0, 1], false)] };
        // Gives the script a Width() helper and turns the delegate into a second call, so every
        // removed argument of the lower two calls is itself a call.
        var script = Display.Replace("480, Rate()", "Width(), Rate()").Replace("f = Screen.SetResolution", "Screen.SetResolution(Width(), Rate())").Replace("def Rate()", "def Width() as int:\n        return 640\n    def Rate()");
        // The first call's 480 and 60 are simply dropped, giving (640); hoisted assignments come
        // in argument order, Width before Rate, each named from its own parenthesis column.
        Assert.Contains("(640)\n        SetResolution_6_40 = Width(); SetResolution_6_48 = Rate(); Screen.SetResolution(640)\n        SetResolution_7_35 = Width(); SetResolution_7_43 = Rate(); Screen.SetResolution()\n", Update(script, configuration));
    }
}
