using System.Linq;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public class StringBasedAddComponentReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
    public override void OnMethodInvocationExpression(MethodInvocationExpression node)
    {
        base.OnMethodInvocationExpression(node);
        var method = ResolveExpression<IMethod>(node.Target);
        var resolved = node[ResolvedTypeNameLiteralAnnotation.Key] as ResolvedTypeNameLiteralAnnotation;
        if (method == null || resolved == null || !Configuration.StringBasedMethodsToReplace.Any(spec => spec.Matches(method.AsReferenceSpec())))
            return;
        var typeName = resolved.Entity.Name.QualifyAsRequired(resolved.Entity.FullName, Imports, Context.CompileUnit);
        UpdateCollector.Replace(node.SourceRange(), "[of {0}]()".With(typeName), node.LexicalInfo);
    }
}
