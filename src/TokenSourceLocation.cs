/*
 * Range of a local's declared type, stored on the Local node.
 */
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class TokenSourceLocation(SourceLocation start, SourceLocation end)
{
    public SourceLocation Start => start;
    public SourceLocation End => end;
}
