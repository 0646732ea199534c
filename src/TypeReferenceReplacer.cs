/*
 * Each visit goes through Replace, which resolves the node to a type, looks up that type's full
 * name among the TypesToReplace sources and, on a hit, overwrites the text from the node's
 * leftmost part to the given end.
 */
using System.Linq;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;

namespace BooUpdater;

/// <summary>
/// Replaces references to configured types, written as the source was: a qualified name by the target's full
/// name, a simple one by the target's name qualified as required.
/// </summary>
public class TypeReferenceReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnSimpleTypeReference(SimpleTypeReference node) => Replace(node, node.Name.Contains('.'), node.EndSourceLocation);

    public override void OnReferenceExpression(ReferenceExpression node) => Replace(node, false, node.EndSourceLocation);

    public override void OnMemberReferenceExpression(MemberReferenceExpression node)
    {
        // On a hit the target is not visited, so a qualified name is rewritten once as a whole
        // rather than again through its parts.
        if (!Replace(node, true, node.EndSourceLocation))
            base.OnMemberReferenceExpression(node);
    }

    public override void OnLocal(Local node)
    {
        // The Local node has no location of its declared type, so the end stored by
        // FixParsedSourceLocations is used; declared types that are not SimpleTypeReference are
        // skipped.
        var declaredType = ((InternalLocal) node.Entity).OriginalDeclaration?.Type as SimpleTypeReference;
        if (declaredType != null && node[node] is TokenSourceLocation location)
            Replace(declaredType, declaredType.Name.Contains('.'), location.End);
    }

    private bool Replace(Node node, bool qualified, SourceLocation end)
    {
        var type = ResolveExpression<IType>(node);
        var target = Configuration.TypesToReplace.FirstOrDefault(config => config.Source.QualifiedName == type?.FullName)?.Target;
        if (target == null)
            return false;
        var name = qualified ? target.QualifiedName : target.Name.QualifyAsRequired(target.QualifiedName, Imports, Context.CompileUnit);
        UpdateCollector.Replace(new SourceRange(node.FindExpressionRoot().SourcePosition(), end.SourcePosition()), name, node.LexicalInfo);
        return true;
    }
}
