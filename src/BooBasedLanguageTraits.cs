using APIUpdater.Framework.Core.Replacements;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class BooBasedLanguageTraits
{
    public static readonly BooBasedLanguageTraits Instance = new BooBasedLanguageTraits();

    public string StatementSeparator => "; ";

    public string EmptyStatement => "pass";

    /// <summary>
    /// Statements that "; " separates share their block in Boo: nothing needs wrapping.
    /// </summary>
    public void WrapStatementsInBlockIfNeeded(MemberReferenceExpression node, IUpdateCollector<LexicalInfo> collector)
    {
    }
}
