/*
 * Removes arguments that may have side effects from a call without losing their evaluation: each
 * one is moved in front of the statement holding the call and turned into an assignment to a
 * generated variable. The base class drives the removals one index at a time. The fields here
 * remember, across those calls for one invocation, the last removed index and the last kept
 * argument, so the closing parenthesis can be rebuilt when the final argument goes.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	internal class MethodSignatureChanger : MethodSignatureChangerBase
	{
		private Expression lastArgNotRemoved;
		private Expression argFollowingLastArgNotRemoved;
		/// <summary>
		/// Reset for each invocation in ProcessInvocation; -1 means nothing has been removed yet,
		/// so index 0 counts as following a removal.
		/// </summary>
		private int lastRemovedIndex = -1;

		public MethodSignatureChanger(BooUpdateContext context) : base(context)
		{
			LanguageTraits = new BooBasedLanguageTraits();
		}

		protected override void ProcessInvocation(MethodInvocationExpression invocation, string methodName, System.Collections.Generic.IEnumerable<int> removals)
		{
			lastRemovedIndex = -1;
			lastArgNotRemoved = null;
			base.ProcessInvocation(invocation, methodName, removals);
		}

		protected override void RemoveArgumentKeepingPossibleSideEffects(int argIndex, string methodName)
		{
			var currentArg = Argument(argIndex);
			var nextArg = NextArgument(argIndex);

			TrackLastNotRemovedArgument(argIndex);

			var argRootExp = currentArg.FindExpressionRoot();
			var expressionStatementStart = FindExpressionStart(currentArg.FindRootStatement());
			var invExpStart = expressionStatementStart.SourcePosition();
			// The moved range runs from the argument's root to just before the next argument's
			// start, or to the end of the parent for the last argument, so the separator travels
			// with it.
			var finalMoveRange = new SourceRange(argRootExp.SourcePosition(), nextArg != null ? FindExpressionStart(nextArg).OffsetedBy(0, -1).SourcePosition() : currentArg.ParentNode.EndSourceLocation.SourcePosition());

			MoveArgumentToInvocationExpressionStart(finalMoveRange, invExpStart);
			FixParenthesesAsNeeded(argIndex);
			ReplaceArgSeparatorWithStatementSeparator(currentArg, finalMoveRange, expressionStatementStart);
			AddVariableDeclarationToHoldArgumentExpression(currentArg, methodName, argRootExp);
			
			lastRemovedIndex = argIndex;
		}

		private void AddVariableDeclarationToHoldArgumentExpression(Expression argument, string methodName, Node argRootExp)
		{
			var varName = UniqueNameProvider.Instance.MakeName(methodName, argument.LexicalInfo.Line, argument.LexicalInfo.Column);
			// Prefixing the moved text turns it into 'name = expression', keeping its evaluation
			// ahead of the call.
			UpdateCollector.Insert(argRootExp.SourcePosition(), varName + " = ", argument.LexicalInfo);
		}

		private void MoveArgumentToInvocationExpressionStart(SourceRange finalMoveRange, SourcePosition invExpStart)
		{
			var expressionStatementStart = FindExpressionStart(Invocation);
			UpdateCollector.Move(finalMoveRange, invExpStart, expressionStatementStart);
		}

		private void TrackLastNotRemovedArgument(int argIndex)
		{
			// For removals 1 and 2 from f(a, b, c): at 1, the kept a and the removed b are
			// recorded; at 2, which directly follows 1, they stay as they are.
			if (argIndex == lastRemovedIndex + 1) return;
			lastArgNotRemoved = PreviousArgument(argIndex);
			argFollowingLastArgNotRemoved = Argument(argIndex);
		}

		private void ReplaceArgSeparatorWithStatementSeparator(Expression argument, SourceRange finalMoveRange, LexicalInfo expressionStatementStart)
		{
			var argSeparatorRange = new SourceRange(argument.EndSourceLocation.OffsetedBy(0, 1).SourcePosition(), finalMoveRange.End);
			
			UpdateCollector.Replace(argSeparatorRange, LanguageTraits.StatementSeparator, argument.LexicalInfo, expressionStatementStart);
		}

		private void FixParenthesesAsNeeded(int argIndex)
		{
			if (!IsLastArg(argIndex)) return;

			// With no kept argument before it, every argument is gone, so an empty '()' is
			// inserted at the invocation's position.
			if (IsFirstArg(argIndex) || lastArgNotRemoved == null)
			{
				var invEnd = Invocation.LexicalInfo.SourcePosition();
				var insertSourceRange = new SourceRange(invEnd, invEnd);
				UpdateCollector.Replace(insertSourceRange, "()", Invocation.LexicalInfo);
			}
			else
			{
				var currentArg = Argument(argIndex);
				var prevArg = PreviousArgument(argIndex);
				var argStart = prevArg.EndSourceLocation.OffsetedBy(0, 1);
				var argEnd = currentArg.FindExpressionRoot().LexicalInfo.OffsetedBy(0, -1);
				// For a contiguous run ending here, e.g. removing b and c from f(a, b, c), the
				// text from after a to before b becomes ')'.
				if (lastRemovedIndex + 1 == argIndex)
				{
					argStart = lastArgNotRemoved.EndSourceLocation.OffsetedBy(0, 1);
					argEnd = argFollowingLastArgNotRemoved.FindExpressionRoot().LexicalInfo.OffsetedBy(0, -1);
				}

				UpdateCollector.Replace(new SourceRange(argStart.SourcePosition(), argEnd.SourcePosition()), ")", argEnd);
			}
		}

		private bool IsLastArg(int argIndex)
		{
			return Invocation.Arguments.Count == argIndex + 1;
		}

		private bool IsFirstArg(int argIndex)
		{
			return argIndex == 0;
		}
	}
}
