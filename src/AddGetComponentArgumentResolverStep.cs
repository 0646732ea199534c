/*
 * After the compiler processes each method call, annotates calls whose single argument names a
 * type with the entity that name resolves to. The argument can be a string literal or a reference
 * to a literal string constant field. Resolution tries the name as written, then with a
 * "UnityEngine." prefix, then through configured namespace moves.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;

namespace BooUpdater
{
	public class AddGetComponentArgumentResolverStep : AbstractTransformerCompilerStep
	{
		private readonly IEnumerable<MoveToNamespaceConfig> _moveToNamespace;

		public AddGetComponentArgumentResolverStep(IConfigurationProvider configuration)
		{
		    // A null configuration leaves the move list null, which turns off the namespace-move
		    // fallback.
		    _moveToNamespace = configuration == null ? null : configuration.MoveToNamespace;
        }

        public override void OnMethodInvocationExpression(MethodInvocationExpression node)
	    {
            base.OnMethodInvocationExpression(node);

            // Calls with zero or several arguments are left unannotated.
            if (node.Arguments.Count != 1) 
                return;

		    var argument = node.Arguments.Single();

            string typeName;
            var literalArgument = argument as StringLiteralExpression;
            if (literalArgument == null)
            {
                // The arguments may have been const-folded, so we need to check whether 
                // that is the case, and if the string literal is a constant
                var internalField = argument.Entity as InternalField;
                // Only literal fields whose type full name, lower-cased, equals "string" are read;
                // any other entity ends processing for this call.
                if (internalField == null || !internalField.IsLiteral || internalField.Type.FullName.ToLowerInvariant() != "string")
                    return;

                typeName = ((StringLiteralExpression) internalField.StaticValue).Value;
            }
		    else
		    {
		        typeName = literalArgument.Value;
		    }

            // The first non-null result wins, so a name that resolves as written is never retried
            // with the prefix or a moved namespace.
            var resolvedEntity =
               NameResolutionService.ResolveQualifiedName(typeName)
               ?? NameResolutionService.ResolveQualifiedName("UnityEngine." + typeName) // Exceedingly common hard reference, make sure to use it
               ?? TryResolveTypesMovedToDifferentNamespace(typeName);

            // An unresolved name leaves the node without an annotation.
            if (resolvedEntity != null)
            {
                node.Annotate(ResolvedTypeNameLiteralAnnotation.Key, new ResolvedTypeNameLiteralAnnotation(resolvedEntity));
            }
	    }

        private IEntity TryResolveTypesMovedToDifferentNamespace(string typeName)
        {
            if (_moveToNamespace == null)
                return null;
            
            // Matching needs the exact qualified source name, and if several entries share it the
            // first one is used.
            var mtn = _moveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == typeName);
            
            // Without a match the name stays unresolved. Otherwise the part after the last '.' is
            // joined to the target: "Old.Ns.Foo" moved to "New.Ns" is looked up as "New.Ns.Foo",
            // and a name with no '.' is kept whole because LastIndexOf returns -1.
            if (mtn == null)
                return null;

            // strip off the namespace
            var realTypeName =
                typeName.Substring(typeName.LastIndexOf('.') + 1);
            
            // Now try and resolve from the target namespace
            return NameResolutionService.ResolveQualifiedName(mtn.Target + "." + realTypeName);
        }
	}
}
