namespace BooUpdater;

public class MemberReferenceRemover(BooUpdateContext context) : ReplacingAstVisitor(context)
{
}
