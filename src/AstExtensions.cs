/*
 * Helpers shared by the visitors: they turn Boo node locations into the framework's positions and
 * ranges, walk from a node up to an ancestor or down to its leftmost part, describe a resolved
 * member as a MemberReferenceSpec for comparison with configuration entries, and pick a short or
 * full type name for inserted text.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater;

public static class AstExtensions
{
    public static SourcePosition SourcePosition(this SourceLocation location) => new SourcePosition(location.Line, location.Column);

    public static SourcePosition SourcePosition(this Node node) => node.LexicalInfo.SourcePosition();

    public static SourceRange SourceRange(this Node node) => new SourceRange(node.SourcePosition(), node.EndSourceLocation.SourcePosition());

    /// <summary>
    /// The range [c, c + length], which holds length + 1 characters.
    /// </summary>
    public static SourceRange SourceRangeWithLength(this LexicalInfo lexicalInfo, int length) =>
        new SourceRange(lexicalInfo.SourcePosition(), new SourcePosition(lexicalInfo.Line, lexicalInfo.Column + length));

    public static LexicalInfo OffsetedBy(this LexicalInfo lexicalInfo, int lines, int columns) =>
        new LexicalInfo(lexicalInfo.FileName, lexicalInfo.Line + lines, lexicalInfo.Column + columns);

    public static SourceLocation OffsetedBy(this SourceLocation location, int lines, int columns) =>
        new SourceLocation(location.Line + lines, location.Column + columns);

    /// <summary>
    /// The leftmost node of an expression or an expression statement, where its text starts.
    /// </summary>
    public static Node FindExpressionRoot(this Node node)
    {
        // Follows the left side at each step: for a.b.c() the invocation leads to the reference c,
        // then to b, then to a, which matches no case and is returned. A binary expression follows
        // only its left side, and any other node kind is its own root.
        var left = node switch
        {
            MemberReferenceExpression memberReference => memberReference.Target,
            MethodInvocationExpression invocation => invocation.Target,
            GenericReferenceExpression genericReference => genericReference.Target,
            BinaryExpression binary => binary.Left,
            ExpressionStatement statement => statement.Expression,
            _ => null
        };
        return left == null ? node : left.FindExpressionRoot();
    }

    public static Statement FindRootStatement(this Node node) => node.FindParent<Statement>();

    /// <summary>
    /// Checks only ancestors, never the node itself, and gives the nearest one of type T, or null
    /// once the top of the tree is passed; FindRootStatement therefore gives the innermost
    /// enclosing statement.
    /// </summary>
    public static T FindParent<T>(this Node node) where T : Node =>
        node.ParentNode == null ? null : node.ParentNode as T ?? node.ParentNode.FindParent<T>();

    public static bool IsLiteralExpression(this Expression expression) => expression is LiteralExpression;

    /// <summary>
    /// A declaring type without a dot gets an empty namespace: LastIndexOf gives -1, so
    /// Substring(dot + 1) is the whole name. Members that are not methods get null parameter types,
    /// and a parameter whose type is unknown gives a null entry.
    /// </summary>
    public static MemberReferenceSpec AsReferenceSpec(this IMember member)
    {
        var typeName = member.DeclaringType.FullName;
        var dot = typeName.LastIndexOf('.');
        var parameterTypes = (member as IMethod)?.GetParameters().Select(parameter => parameter.Type?.FullName).ToArray();
        return new MemberReferenceSpec(new TypeSpec(dot < 0 ? "" : typeName.Substring(0, dot), typeName.Substring(dot + 1)), member.Name, parameterTypes);
    }

    public static string FullMethodName(this IMethod method) => method.DeclaringType.FullName + "." + method.Name;

    /// <summary>
    /// The short name when its namespace is imported and no script class has that name, else the full name.
    /// </summary>
    public static string QualifyAsRequired(this string typeName, string fullName, IEnumerable<Import> imports, CompileUnit compileUnit)
    {
        var dot = fullName.LastIndexOf('.');
        // A name without a namespace counts as imported. Only top-level module members are checked
        // for a clash, so "UnityEngine.ParticleSystem" with UnityEngine imported and no script
        // class of that name gives "ParticleSystem".
        var imported = dot < 0 || imports.Any(import => import.Namespace == fullName.Substring(0, dot));
        return imported && !compileUnit.Modules.SelectMany(module => module.Members).Any(member => member.Name == typeName) ? typeName : fullName;
    }
}
