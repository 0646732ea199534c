namespace BooUpdater;

public class TypeReferenceReplacer(BooUpdateContext context) : ReplacingAstVisitor(context)
{
}
