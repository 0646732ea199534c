/*
 * Walks the parsed tree and rewrites each located node's start and end in place. When either
 * cannot be mapped, the node keeps its compiler locations, gets the annotation that makes
 * ReplacingAstVisitor.ResolveExpression ignore it, and a warning is logged. For each local it also
 * stores its declared type's fixed range, keyed by the local itself, which
 * TypeReferenceReplacer.OnLocal reads back.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem.Internal;

namespace BooUpdater;

/// <summary>
/// Maps the compiler's columns, where a tab moves to the next tab stop, back to character columns of the
/// script text, and stores on each declared local the location of its declared type.
/// </summary>
public class FixParsedSourceLocations(int tabSize, Dictionary<string, SourceFile> sources, IAPIUpdaterListener listener) : DepthFirstVisitor
{
    private readonly Dictionary<string, string[]> _lines = sources.ToDictionary(source => source.Key, source => source.Value.Contents.Split('\n'));

    public override void Visit(Node node)
    {
        // Nodes without a line, such as one with a default LexicalInfo of line -1, keep their
        // locations, but their children are still visited.
        if (node != null && node.LexicalInfo.Line > 0)
        {
            var start = Fix(node.LexicalInfo, node.LexicalInfo);
            var end = Fix(node.LexicalInfo, node.EndSourceLocation);
            if (start == null || end == null)
            {
                node.Annotate(BooUpdaterAnnotations.SourceLocationFixFailure);
                listener.Log(LogLevel.Warning, "{0}: could not map the source location of '{1}'; it is not updated.", node.LexicalInfo, node);
            }
            else
            {
                node.LexicalInfo = start;
                node.EndSourceLocation = end;
            }
        }
        base.Visit(node);
    }

    public override void OnLocal(Local node)
    {
        var declaration = ((InternalLocal) node.Entity).OriginalDeclaration;
        if (declaration != null)
        {
            Visit(declaration.Type);
            node[node] = new TokenSourceLocation(declaration.Type.LexicalInfo, declaration.Type.EndSourceLocation);
        }
        base.OnLocal(node);
    }

    private LexicalInfo Fix(LexicalInfo file, SourceLocation location)
    {
        if (location == null || !_lines.TryGetValue(file.FileName, out var lines) || location.Line > lines.Length)
            return null;
        var text = lines[location.Line - 1];
        for (int i = 0, column = 1; i < text.Length; i++)
        {
            if (column == location.Column)
                return new LexicalInfo(file.FileName, location.Line, i + 1);
            // Column is the compiler's column of character i, and a tab jumps to one past the next
            // multiple of tabSize. With tabSize 4 and the line "\tx", the tab at column 1 moves
            // column to 5, so x at compiler column 5 maps to column 2.
            column = text[i] == '\t' ? (column - 1) / tabSize * tabSize + tabSize + 1 : column + 1;
        }
        return null;
    }
}
