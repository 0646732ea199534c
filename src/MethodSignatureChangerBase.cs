/*
 * Finds calls and method references whose resolved method matches a configured signature change,
 * and removes the configured arguments from the source. ProcessInvocation sets up each call by
 * storing the invocation and the start of the trailing removal run in fields that the argument
 * helpers and subclasses read. Each removal then goes either to the plain removal here or, when
 * the argument might have side effects, to the subclass. Method references that are not being
 * called are only logged, since delegates cannot be rewritten this way.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater
{
    public abstract class MethodSignatureChangerBase : ReplacingAstVisitor
    {
        private BooBasedLanguageTraits _booTraits;
        private MethodInvocationExpression _currentInvocation;
        /// <summary>
        /// Index from which every remaining argument is removed; arguments at or past it take their
        /// preceding separator with them.
        /// </summary>
        private int _headOfMethodRemovalSequence;

        protected MethodSignatureChangerBase(BooUpdateContext context) : base(context)
        {
        }

        public override void OnMemberReferenceExpression(MemberReferenceExpression node)
        {
            base.OnMemberReferenceExpression(node);
            // A reference that is the target of a call is handled by OnMethodInvocationExpression;
            // only references used otherwise, such as delegates, reach the log below.
            if ((node.ParentNode as MethodInvocationExpression)?.Target == node) return;
            IMethod resolvedMethod;
			var signatureChange = ConfiguredUpdateFor(node, out resolvedMethod);
            if (signatureChange == null) return;
            Log("{0}: delegates to method '{1}' cannot be automatically updated (signature change). Please, fix this manually.", node.LexicalInfo, resolvedMethod.FullMethodName());
        }

        public override void OnMethodInvocationExpression(MethodInvocationExpression node)
        {
            base.OnMethodInvocationExpression(node);
            IMethod method;
            var signatureChange = ConfiguredUpdateFor(node.Target, out method);
            if (signatureChange == null) return;
            ProcessInvocation(node, method.Name, signatureChange.Removals);
            // Combined, so any matching invocation that asks for another pass gets it.
            RequiresMorePasses |= signatureChange.ForceUpdateRound;
        }

        private MethodSignatureChangeConfig ConfiguredUpdateFor(Expression node, out IMethod resolvedMethod)
        {
            resolvedMethod = ResolveExpression<IMethod>(node);
            if (resolvedMethod == null) return null;
            var candidate = resolvedMethod.AsReferenceSpec();
            // Null when the expression does not resolve to a method or no entry matches;
            // SingleOrDefault throws if more than one entry matches.
            return Configuration.MethodSignatureChanges.SingleOrDefault(signatureChange => signatureChange.Source.Matches(candidate));
        }

        internal BooBasedLanguageTraits LanguageTraits
        {
            get { return _booTraits; }
            set { _booTraits = value; }
        }

        protected MethodInvocationExpression Invocation
        {
            get { return _currentInvocation; }
            private set { _currentInvocation = value; }
        }

        protected abstract void RemoveArgumentKeepingPossibleSideEffects(int argIndexToRemove, string methodName);
        
        protected Expression NextArgument(int index)
        {
            return Argument(index + 1);
        }
        
        protected Expression PreviousArgument(int index)
        {
            return Argument(index - 1);
        }
        
        protected Expression Argument(int index)
        {
            // Out-of-range indices give null, so the previous argument of index 0 and the next
            // argument of the last index are null.
            return Invocation.Arguments.ElementAtOrDefault(index);
        }

        protected virtual void ProcessInvocation(MethodInvocationExpression invocation, string methodName, IEnumerable<int> removals)
        {
            // The invocation and this start index must be stored before any removal, since every
            // argument helper reads them.
            int start = Utils.StartIndexForSequentialArgumentsRemoval(invocation.Arguments.Count, removals);

            _headOfMethodRemovalSequence = start;
            _currentInvocation = invocation;
            WrapStatementsInBlockIfNeeded(invocation);
            var insertLocation = FindExpressionStart(invocation);
            // Removals are applied in the order given; the subclass's tracking of kept and removed
            // arguments depends on that order.
            foreach (var parameterToRemoveIndex in removals)
            {
                RemoveArgument(insertLocation, parameterToRemoveIndex, methodName);
            }
        }

        private void WrapStatementsInBlockIfNeeded(MethodInvocationExpression mie)
        {
            // The cast throws if the call target is not a member reference.
            var mre = ((MemberReferenceExpression) mie.Target);
            LanguageTraits.WrapStatementsInBlockIfNeeded(mre, UpdateCollector);
        }

        private void RemoveArgument(LexicalInfo insertLocation, int argIndexToRemove, string methodName)
        {
            // Arguments that cannot have side effects are simply deleted; the rest go to the
            // subclass so their evaluation is kept.
            if (IsSideEffectFree(Invocation.Arguments[argIndexToRemove]))
            {
                RemoveSideEffectFreeArgument(argIndexToRemove);
            }
            else RemoveArgumentKeepingPossibleSideEffects(argIndexToRemove, methodName);
        }

        private void RemoveSideEffectFreeArgument(int argIndexToRemove)
        {
            var argToRemove = Argument(argIndexToRemove);

            var previousArg = PreviousArgument(argIndexToRemove);
            var nextArg = NextArgument(argIndexToRemove);
            var inTrailingRun = argIndexToRemove >= RemovingAllArgsStartingAt;
            // In the trailing run of removals the preceding separator is removed too; otherwise the
            // range extends to just before the next argument, taking the trailing separator.
            var start = previousArg != null && inTrailingRun ? previousArg.EndSourceLocation.OffsetedBy(0, 1).SourcePosition() : FindExpressionStart(argToRemove).SourcePosition();
            // Example: removing b from f(a, b, c) outside the trailing run deletes from b's start
            // to just before c.
            var end = !inTrailingRun ? FindExpressionStart(nextArg).OffsetedBy(0, -1).SourcePosition() : argToRemove.EndSourceLocation.SourcePosition();
            var sourceRange = new SourceRange(start, end);
            
            UpdateCollector.Remove(sourceRange, argToRemove.LexicalInfo);
        }

       
        private bool IsSideEffectFree(Expression argument)
        {
			// Literals and references to a method or event count as free of side effects; an
			// argument with no resolved entity is assumed to have some.
			if (argument.IsLiteralExpression()) return true;
            if (argument.Entity == null) return false;

            return argument.Entity.EntityType == EntityType.Method || argument.Entity.EntityType == EntityType.Event;
        }

        protected static LexicalInfo FindExpressionStart(Node node)
        {
            return node.FindExpressionRoot().LexicalInfo;
        }

        protected string VariableNameFor(string methodName, Expression argument)
        {
            return UniqueNameProvider.Instance.MakeName(methodName, argument.LexicalInfo.Line, argument.LexicalInfo.Column);
        }

        protected int RemovingAllArgsStartingAt
        {
            get { return _headOfMethodRemovalSequence;  }
            private set { _headOfMethodRemovalSequence = value; }
        }
    }
}
