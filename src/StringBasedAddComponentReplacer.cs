namespace BooUpdater;

public class StringBasedAddComponentReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
}
