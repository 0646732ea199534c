/*
 * Rewrites a configured method call so that its receiver and its first argument trade places and
 * the member name becomes the configured target name. ConfigFor picks the matching retarget entry,
 * and ApplyReplacement records the edits through UpdateCollector.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater
{
	internal class MethodRetargeter : MemberReferenceReplacer
	{

		public MethodRetargeter(BooUpdateContext context) : base(context)
		{
		}

		protected override MemberReferenceReplacementConfig ConfigFor(MemberReferenceSpec spec)
		{
			// SingleOrDefault yields null when no entry matches and throws if two or more match.
			return Configuration.MethodRetargets.SingleOrDefault(candidate => candidate.Source.Matches(spec));
		}

		protected override void ApplyReplacement(MemberReferenceExpression node, MemberReferenceReplacementConfig replacement)
		{
			var invocation = node.ParentNode as MethodInvocationExpression;
			// Only a member reference that is itself the called target can be swapped; anything
			// else is logged and left unchanged.
			if (invocation == null || invocation.Target != node)
			{
				LoggingService.LogInvalidExpressionInMethodRetargeting(Context.Listener, node.ParentNode.ToString(), node.LexicalInfo.ToString(), replacement.ToString());
				return;
			}

			var extractor = new RootReferenceExtractor();
			node.Target.Accept(extractor);
			var rootTarget = extractor.Root;
			var argument = invocation.Arguments.ElementAt(0);
			argument.Accept(extractor);
			var rootArg = extractor.Root;
			// Swaps the receiver and the first argument. For example, a root at column 5 and a
			// member at column 12 give a receiver range of 12-5-2=5 characters.
			UpdateCollector.Move(rootTarget.LexicalInfo.SourceRangeWithLength(node.LexicalInfo.Column - rootTarget.LexicalInfo.Column - 2), rootArg.LexicalInfo.SourcePosition(), rootTarget.LexicalInfo);
			UpdateCollector.Move(rootArg.LexicalInfo.SourceRangeWithLength(argument.EndSourceLocation.Column - rootArg.LexicalInfo.Column), rootTarget.LexicalInfo.SourcePosition(), rootArg.LexicalInfo);
			UpdateCollector.Replace(node.SourceRange(), replacement.Target.MemberName, rootArg.LexicalInfo);
		}
	}
}
