/*
 * Rewrites references to types configured in MoveToNamespace so they name the new namespace, and
 * removes imports the move has made unneeded. While visiting, it records in seenNamespaces the
 * namespace of each external type referenced. It records in movedFrom the source namespace of each
 * rewritten type reference or type-resolving reference expression. OnImport reads both lists, so
 * an import is removed only when, as far as visiting has reached, a type was moved out of its
 * namespace and no referenced external type lies in it. Each rewrite is a source replacement in
 * UpdateCollector and marks the context state as having changed a namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Generics;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace BooUpdater
{
	class NamespaceChanger : ReplacingAstVisitor
	{
		private readonly IList<string> movedFrom = new List<string>();
		private readonly IList<string> seenNamespaces = new List<string>();
		/// <summary>
		/// Imports of these namespaces are never removed.
		/// </summary>
		private readonly IList<string> autoImportedByUnityScript = new []{"UnityEditor","UnityEngine","System.Collections"};
		public NamespaceChanger(BooUpdateContext context) : base(context)
		{
		}
		
		public override void OnImport(Import node)
		{
			if (!movedFrom.Contains(node.Namespace) || seenNamespaces.Contains(node.Namespace) || autoImportedByUnityScript.Contains(node.Namespace)) return;
			UpdateCollector.Remove(node.SourceRange(), node.LexicalInfo);
		}

		public override void OnGenericTypeReference(GenericTypeReference node)
		{
			base.OnGenericTypeReference(node);
			CollectReferencedTypesNameSpaces(node.Entity);
		}

		
		public override void OnSimpleTypeReference(SimpleTypeReference node)
		{
			CollectReferencedTypesNameSpaces(node.Entity);
			ChangeNamespaceIfNeeded(node);
			base.OnSimpleTypeReference(node);
		}

		public override void OnLocal(Local node)
		{
			var localType = node.Entity as InternalLocal;
			if (localType==null)
				throw new InvalidOperationException(string.Format("Local var declaration in boo/unityscript expects entity to be a local entity (Local={0}, Entity = {1}", node, node.Entity));
			
			CollectReferencedTypesNameSpaces(node.Entity);
			var insertPoint = (TokenSourceLocation)node[node];
			// Only locals with a declaration holding a type are rewritten; the range ends at the
			// end of the location taken from node[node] instead of the type's own end.
			if(localType.OriginalDeclaration!=null && insertPoint != null)
				ChangeNamespaceIfNeeded(localType.OriginalDeclaration.Type,insertPoint.End);
			base.OnLocal(node);
		}
		
		public override void OnReferenceExpression(ReferenceExpression node)
		{
			CollectReferencedTypesNameSpaces(node.Entity);
		    // Only references resolving to a type are renamed; other references are just
		    // traversed, and a renamed one's children are not visited.
		    if (node.Entity == null || node.Entity.EntityType != EntityType.Type) 
			{ 
				base.OnReferenceExpression(node);
				return;
			}
		    ChangeNamespaceIfNeeded(node, node.Name, node.SourceRange(), mixin => true);
		}

		public override void OnMemberReferenceExpression(MemberReferenceExpression node)
		{
			CollectReferencedTypesNameSpaces(node.Entity);
			// Inside an import the whole dotted name is matched; elsewhere only the qualifier
			// before the last member is matched.
			var fullFormName = node.ParentNode.NodeType == NodeType.Import ? node.ToString() : node.Target.ToString();
			var mixin = new NamespaceChangeMixin(fullFormName, Context.Configuration.MoveToNamespace.ToList());
			if (mixin.Config == null)
			{
				base.OnMemberReferenceExpression(node);
				return;
			}
			
			var matchingPart = node;
			var sourceAsString = mixin.Config.Source.ToString();
			// Walks inward through the qualifiers until one's text equals the configured source.
			// For A.B.C.D with source A.B it stops at A.B, and the text from A to the end of A.B
			// is replaced.
			while (matchingPart != null && matchingPart.ToString() != sourceAsString)
			{
				matchingPart = matchingPart.Target as MemberReferenceExpression;
			}

			if(matchingPart == null)
			{
				base.OnMemberReferenceExpression(node);
				return;
			}
			var rootRef = matchingPart.FindExpressionRoot();
			ChangeNamespace(matchingPart, new SourceRange(rootRef.SourcePosition(), matchingPart.EndSourceLocation.SourcePosition()), mixin.Replacement, mixin.Config.ForceUpdateRound);
		}

		private void CollectReferencedTypesNameSpaces(IEntity entity)
		{
			var externalType = entity as ExternalType;
			if (externalType == null)
			{
				// A constructed generic type counts through its generic definition; any other
				// entity that is not an external type adds nothing.
				var constructed = entity as GenericConstructedType;
				if (constructed == null) return;
				CollectReferencedTypesNameSpaces(constructed.ConstructedInfo.GenericDefinition);
				return;
			}
			
			var type = externalType.ActualType;
			// Nested types are climbed to their outermost declaring type, whose namespace is the
			// one an import would name.
			while (type.IsNested)
				type = type.DeclaringType;
			if(!seenNamespaces.Contains(type.Namespace))
				seenNamespaces.Add(type.Namespace);
		}

		private void ChangeNamespaceIfNeeded(Node node, string typeName, SourceRange rangeToReplace, Func<NamespaceChangeMixin, bool> extraValidation)
		{
			var mixin = new NamespaceChangeMixin(typeName, Context.Configuration.MoveToNamespace.ToList());
			if (mixin.Config == null) return;
		    
            if (!extraValidation(mixin)) return;
			// The source namespace is recorded only after validation succeeds, so a skipped clash
			// does not make its import removable.
			movedFrom.Add(mixin.Config.Source.Namespace);
			ChangeNamespace(node, rangeToReplace, mixin.Replacement, mixin.Config.ForceUpdateRound);
		}
		
		private void ChangeNamespaceIfNeeded(TypeReference reference, SourceLocation end=null)
		{
			var array = reference as ArrayTypeReference;
			if (array != null)
			{
				// Arrays are handled through their element type, keeping any end passed in.
				ChangeNamespaceIfNeeded(array.ElementType, end);
				return;
			}

			var simpleRef = reference as SimpleTypeReference;
			if (simpleRef == null)
			{
				LogWarningIfCallableExpression(reference);
				return;
			}
			
			Func<NamespaceChangeMixin, bool> extra = mixin => 
			{
				// The reference must resolve to a type; if the name binds to something else, the
				// update is skipped with a warning.
				if (reference.Entity.EntityType == EntityType.Type) return true;
				Context.Listener.Log(LogLevel.Warning, "Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}' ({4}, {5}).", reference.ToString(), mixin.Config.Target, reference.Entity.FullName, reference.LexicalInfo.FileName, reference.LexicalInfo.Line, reference.LexicalInfo.Column);
			    return false;
			};
			end = end ?? reference.EndSourceLocation;
			ChangeNamespaceIfNeeded(reference, simpleRef.Name, new SourceRange(reference.LexicalInfo.SourcePosition(), end.SourcePosition()), extra);
		}

		private void LogWarningIfCallableExpression(Node reference)
		{
			if (!(reference is CallableTypeReference)) return;

			var declaration = reference.FindParent<Declaration>();
		    // The type-inference advice is added only when the reference sits inside a
		    // declaration.
		    var advice = declaration != null ? ". A possible workaround it to use type inference instead of explictly declaring the variable type" : String.Empty;
		    Context.Listener.Log(LogLevel.Warning, "Delegate expression '{0}' is not supported in {1}. MoveToNamespace updates may not be applied{2}.", reference, reference.LexicalInfo, advice);
		}

		private void ChangeNamespace(Node node, SourceRange rangeToReplace, string replacement, bool forceUpdateRound)
		{
			UpdateCollector.Replace(rangeToReplace, replacement, node.LexicalInfo);
			// Combined, so any change in a pass that asks for another pass gets it.
			RequiresMorePasses |= forceUpdateRound;
			Context.State |= APIUpdaterState.ChangedNamespace;
		}
	}
}
