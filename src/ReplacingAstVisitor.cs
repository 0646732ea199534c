/*
 * Base of the visitors that edit scripts: it exposes the shared context's configuration and
 * collector, keeps the imports of the module being visited for name qualification, and resolves
 * only those nodes whose locations could be mapped.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public abstract class ReplacingAstVisitor(BooUpdateContext context) : DepthFirstVisitor
{
    public BooUpdateContext Context => context;
    public bool RequiresMorePasses { get; protected set; }
    protected IConfigurationProvider Configuration => context.Configuration;
    protected IUpdateCollector<LexicalInfo> UpdateCollector => context.Collector;
    protected IEnumerable<Import> Imports { get; private set; }

    public override void OnModule(Module node)
    {
        // Set before the module's contents are visited, so every replacer inside the module sees
        // that module's imports.
        Imports = node.Imports;
        base.OnModule(node);
    }

    /// <summary>
    /// Null for a node whose location could not be fixed: edits there would land in the wrong place.
    /// </summary>
    protected T ResolveExpression<T>(Node node) where T : class =>
        node.ContainsAnnotation(BooUpdaterAnnotations.SourceLocationFixFailure) ? null : node.Entity as T;

    protected bool RefersToAnyOf(Node node, IEnumerable<MemberReferenceSpec> members) =>
        ResolveExpression<IMember>(node) is IMember member && members.Any(spec => spec.Matches(member.AsReferenceSpec()));

    /// <summary>
    /// Always logs at Warning level through the context's Listener, which must be set before any
    /// visit.
    /// </summary>
    protected void Log(string format, params object[] args) => context.Listener.Log(LogLevel.Warning, format, args);
}
