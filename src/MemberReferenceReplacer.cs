/*
 * Renames references to members listed in MemberReferencesToReplace: each member reference is
 * resolved, described as a spec and looked up, and on a hit it is rewritten by ApplyReplacement.
 * Both of these steps are virtual, so a subclass can change the lookup or the rewrite.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public class MemberReferenceReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnMemberReferenceExpression(MemberReferenceExpression node)
    {
        base.OnMemberReferenceExpression(node);
        var member = ResolveExpression<IMember>(node);
        var replacement = member == null ? null : ConfigFor(member.AsReferenceSpec());
        if (replacement != null)
            ApplyReplacement(node, replacement);
    }

    protected virtual MemberReferenceReplacementConfig ConfigFor(MemberReferenceSpec spec)
    {
        // SingleOrDefault throws when two entries match the same member.
        return Configuration.MemberReferencesToReplace.SingleOrDefault(candidate => candidate.Source.Matches(spec));
    }

    /// <summary>
    /// Writes the target's member name in place of the name; a static member reached through a type name of
    /// another declaring type gets the target's type name too.
    /// </summary>
    protected virtual void ApplyReplacement(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
    {
        UpdateCollector.Replace(node.SourceRange(), replacement.Target.MemberName, node.LexicalInfo);
        var targetType = replacement.Target.DeclaringType;
        // Application.LoadLevel is reached through the type name Application, so its target
        // becomes SceneManager, or UnityEngine.SceneManagement.SceneManager when that namespace is
        // not imported; FindChild called on a Transform value keeps its target.
        if (!(node.Target.Entity is IType) || targetType.QualifiedName == replacement.Source.DeclaringType.QualifiedName)
            return;
        var typeName = targetType.Name.QualifyAsRequired(targetType.QualifiedName, Imports, Context.CompileUnit);
        UpdateCollector.Replace(new SourceRange(node.Target.FindExpressionRoot().SourcePosition(), node.Target.EndSourceLocation.SourcePosition()), typeName, node.Target.LexicalInfo);
    }
}
