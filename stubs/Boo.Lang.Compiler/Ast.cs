// Stand-in of the Boo compiler: syntax tree of the subset in DESIGN.md.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Boo.Lang.Compiler.TypeSystem;

namespace Boo.Lang.Compiler.Ast;

public class SourceLocation(int line, int column)
{
    public int Line => line;
    public int Column => column;
}

public class LexicalInfo(string fileName, int line = -1, int column = -1) : SourceLocation(line, column)
{
    public string FileName => fileName;
    public string FullPath => System.IO.Path.GetFullPath(fileName);
    public override string ToString() => $"{fileName}({Line},{Column})";
}

public enum NodeType { Import, Other }

public abstract class Node
{
    private readonly Dictionary<object, object> _annotations = new();
    public LexicalInfo LexicalInfo = new(null);
    public SourceLocation EndSourceLocation;
    public Node ParentNode;
    public IEntity Entity;
    public NodeType NodeType => this is Import ? NodeType.Import : NodeType.Other;
    public object this[object key] { get => _annotations.GetValueOrDefault(key); set => _annotations[key] = value; }
    public void Annotate(object key, object value = null) => _annotations[key] = value;
    public bool ContainsAnnotation(object key) => _annotations.ContainsKey(key);

    /// <summary>Calls the visitor's On method for this node's class, such as OnImport for an Import.</summary>
    public void Accept(DepthFirstVisitor visitor)
    {
        try
        {
            typeof(DepthFirstVisitor).GetMethod("On" + GetType().Name).Invoke(visitor, [this]);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
        }
    }
}

public class CompileUnit : Node { public List<Module> Modules = new(); }
public class Module : Node { public List<Import> Imports = new(); public List<TypeMember> Members = new(); }
public class Import : Node { public Expression Expression; public string Namespace => Expression.ToString(); }
public abstract class TypeMember : Node { public string Name; }
public class ClassDefinition : TypeMember { public List<TypeReference> BaseTypes; public List<TypeMember> Members = new(); }
public class Field : TypeMember { public bool IsFinal; public TypeReference Type; public Expression Initializer; }
public class Method : TypeMember { public List<ParameterDeclaration> Parameters; public TypeReference ReturnType; public Block Body = new(); public List<Local> Locals = new(); }
public class ParameterDeclaration : Node { public string Name; public TypeReference Type; }
public class Local : Node { public string Name; }
public class Declaration : Node { public string Name; public TypeReference Type; }
public class Block : Node { public List<Statement> Statements = new(); }
public abstract class Statement : Node { public Expression Expression; }
public class ExpressionStatement : Statement { }
public class ReturnStatement : Statement { }

public abstract class Expression : Node { public IType ExpressionType; }
public class ReferenceExpression : Expression { public string Name; public override string ToString() => Name; }
public class MemberReferenceExpression : ReferenceExpression { public Expression Target; public override string ToString() => Target + "." + Name; }
public class MethodInvocationExpression : Expression { public Expression Target; public List<Expression> Arguments; public override string ToString() => $"{Target}({string.Join(", ", Arguments)})"; }
public class GenericReferenceExpression : Expression { public Expression Target; public List<TypeReference> GenericArguments; }
public class BinaryExpression : Expression { public Expression Left, Right; public override string ToString() => Left + " = " + Right; }
public abstract class LiteralExpression : Expression { }
public class SelfLiteralExpression : LiteralExpression { public override string ToString() => "self"; }
public class StringLiteralExpression : LiteralExpression { public string Value; }
public class IntegerLiteralExpression : LiteralExpression { public long Value; public override string ToString() => $"{Value}"; }

public abstract class TypeReference : Node { }
public class SimpleTypeReference : TypeReference { public string Name; public override string ToString() => Name; }
/// <summary>Outside the subset: the parser yields none of these three.</summary>
public class GenericTypeReference : SimpleTypeReference { public List<TypeReference> GenericArguments; }
public class ArrayTypeReference : TypeReference { public TypeReference ElementType; }
public class CallableTypeReference : TypeReference { }

/// <summary>Visits each node's children in source order, each through Visit; a module's members before its imports.</summary>
public class DepthFirstVisitor
{
    public virtual void Visit(Node node) => node?.Accept(this);
    public void Visit<T>(IEnumerable<T> nodes) where T : Node { foreach (var node in nodes.ToList()) Visit(node); }
    public virtual void OnCompileUnit(CompileUnit node) => Visit(node.Modules);
    public virtual void OnModule(Module node) { Visit(node.Members); Visit(node.Imports); }
    public virtual void OnImport(Import node) => Visit(node.Expression);
    public virtual void OnClassDefinition(ClassDefinition node) { Visit(node.BaseTypes); Visit(node.Members); }
    public virtual void OnField(Field node) { Visit(node.Type); Visit(node.Initializer); }
    public virtual void OnMethod(Method node) { Visit(node.Parameters); Visit(node.ReturnType); Visit(node.Body); Visit(node.Locals); }
    public virtual void OnParameterDeclaration(ParameterDeclaration node) => Visit(node.Type);
    public virtual void OnLocal(Local node) { }
    public virtual void OnDeclaration(Declaration node) => Visit(node.Type);
    public virtual void OnBlock(Block node) => Visit(node.Statements);
    public virtual void OnExpressionStatement(ExpressionStatement node) => Visit(node.Expression);
    public virtual void OnReturnStatement(ReturnStatement node) => Visit(node.Expression);
    public virtual void OnReferenceExpression(ReferenceExpression node) { }
    public virtual void OnMemberReferenceExpression(MemberReferenceExpression node) => Visit(node.Target);
    public virtual void OnMethodInvocationExpression(MethodInvocationExpression node) { Visit(node.Target); Visit(node.Arguments); }
    public virtual void OnGenericReferenceExpression(GenericReferenceExpression node) { Visit(node.Target); Visit(node.GenericArguments); }
    public virtual void OnBinaryExpression(BinaryExpression node) { Visit(node.Left); Visit(node.Right); }
    public virtual void OnSelfLiteralExpression(SelfLiteralExpression node) { }
    public virtual void OnStringLiteralExpression(StringLiteralExpression node) { }
    public virtual void OnIntegerLiteralExpression(IntegerLiteralExpression node) { }
    public virtual void OnSimpleTypeReference(SimpleTypeReference node) { }
    public virtual void OnGenericTypeReference(GenericTypeReference node) => Visit(node.GenericArguments);
}
