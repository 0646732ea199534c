/*
 * After visiting each member reference, checks whether it binds to an external property listed
 * among the configured property replacements. If it does, it records an edit that puts a generic
 * component-getter call, on that entry's configured type, in place of the reference, with the type
 * name qualified as the file's imports require. Each such edit sets RequiresMorePasses.
 */
using System;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Builders;
using Boo.Lang.Compiler.TypeSystem.Internal;
using System.Linq;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace BooUpdater
{
    public class DepricatedComponentPropertyGetterReplacer : ReplacingAstVisitor
    {
        public DepricatedComponentPropertyGetterReplacer(BooUpdateContext context) : base(context)
        {
        }

        public override void OnMemberReferenceExpression(MemberReferenceExpression node)
        {
            base.OnMemberReferenceExpression(node);

            var member = ResolveExpression<ExternalProperty>(node);
            if(member == null)
                return;

            var other = member.AsReferenceSpec();
            // SingleOrDefault throws if more than one configured entry matches the same property.
            var toProcess = Configuration.PropertiesToReplace.SingleOrDefault(p => p.Source.Matches(other));

            if (toProcess == null)
                return;

            var lexInfo = node.LexicalInfo;

            UpdateCollector.Replace(lexInfo.SourceRangeWithLength(node.Name.Length - 1), ReplacementMethodCallFor(toProcess.PropertyType, node.ExpressionType), lexInfo, null);
            RequiresMorePasses = true;
        }

        protected virtual string ReplacementMethodCallFor(string type, IType expressionType)
        {
            var entityFQN = expressionType.FullName;

            // Qualification uses the expression type's full name together with the file's imports
            // and compile unit.
            var qualifiedType = type.QualifyAsRequired(entityFQN, Imports, Context.CompileUnit);

            return ReplacementMethodCallFor(qualifiedType);
        }

        protected virtual string ReplacementMethodCallFor(string type)
        {
            // For example, type "Rigidbody" yields "GetComponent[of Rigidbody]()", which is Boo's
            // generic call syntax.
            return "GetComponent[of {0}]()".With(type);
        }
    }
}
