/*
 * Records in Root where the text of the most recently visited expression starts: compound
 * expressions go through FindExpressionRoot, while names, self and literals are their own root.
 * Node kinds without an override here set nothing themselves.
 */
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class RootReferenceExtractor : DepthFirstVisitor
{
    public Node Root { get; private set; }

    public override void OnReferenceExpression(ReferenceExpression node) => Root = node;
    public override void OnMemberReferenceExpression(MemberReferenceExpression node) => Root = node.FindExpressionRoot();
    public override void OnMethodInvocationExpression(MethodInvocationExpression node) => Root = node.FindExpressionRoot();
    public override void OnGenericReferenceExpression(GenericReferenceExpression node) => Root = node.FindExpressionRoot();
    public override void OnSelfLiteralExpression(SelfLiteralExpression node) => Root = node;
    public override void OnStringLiteralExpression(StringLiteralExpression node) => Root = node;
    public override void OnIntegerLiteralExpression(IntegerLiteralExpression node) => Root = node;
}
