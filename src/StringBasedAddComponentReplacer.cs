/*
 * Turns calls of a method listed in StringBasedMethodsToReplace into the generic form when a
 * ResolvedTypeNameLiteralAnnotation on the call names the type: the call's range becomes "[of
 * T]()", for instance "[of Rigidbody]()" with UnityEngine imported.
 */
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class StringBasedAddComponentReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnMethodInvocationExpression(MethodInvocationExpression node)
    {
        base.OnMethodInvocationExpression(node);
        var resolved = node[ResolvedTypeNameLiteralAnnotation.Key] as ResolvedTypeNameLiteralAnnotation;
        if (resolved == null || !RefersToAnyOf(node.Target, Configuration.StringBasedMethodsToReplace))
            return;
        var typeName = resolved.Entity.Name.QualifyAsRequired(resolved.Entity.FullName, Imports, Context.CompileUnit);
        UpdateCollector.Replace(node.SourceRange(), "[of {0}]()".With(typeName), node.LexicalInfo);
    }
}
