/*
 * Replaces the whole innermost statement around each reference to a member in
 * MemberReferencesToRemove with the language's empty statement, "pass" in Boo.
 */
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class MemberReferenceRemover(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnMemberReferenceExpression(MemberReferenceExpression node)
    {
        base.OnMemberReferenceExpression(node);
        if (!RefersToAnyOf(node, Configuration.MemberReferencesToRemove))
            return;
        var statement = node.FindRootStatement();
        UpdateCollector.Replace(statement.SourceRange(), Context.LanguageTraits.EmptyStatement, statement.LexicalInfo);
    }
}
