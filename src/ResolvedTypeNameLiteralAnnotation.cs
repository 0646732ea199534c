/*
 * Carries a resolved entity, stored on a node under the shared Key.
 */
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public class ResolvedTypeNameLiteralAnnotation(IEntity entity)
{
    public static readonly object Key = new object();

    public IEntity Entity => entity;
}
