using System.Linq;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public class MemberReferenceRemover(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnMemberReferenceExpression(MemberReferenceExpression node)
    {
        base.OnMemberReferenceExpression(node);
        var member = ResolveExpression<IMember>(node);
        if (member == null || !Configuration.MemberReferencesToRemove.Any(spec => spec.Matches(member.AsReferenceSpec())))
            return;
        var statement = node.FindRootStatement();
        UpdateCollector.Replace(statement.SourceRange(), Context.LanguageTraits.EmptyStatement, statement.LexicalInfo);
    }
}
