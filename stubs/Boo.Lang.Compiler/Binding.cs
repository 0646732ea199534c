// Stand-in of the Boo compiler: binds the names, types and members of the subset in DESIGN.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace Boo.Lang.Compiler.Steps;

public class Binding : ICompilerStep
{
    private static readonly Dictionary<string, Type> Primitives = new()
    {
        ["string"] = typeof(string), ["int"] = typeof(int), ["bool"] = typeof(bool), ["object"] = typeof(object),
        ["void"] = typeof(void), ["single"] = typeof(float), ["double"] = typeof(double)
    };

    private CompilerContext _context;
    private NameResolutionService _names;
    private List<string> _imports;
    private InternalClass _class;
    private Method _method;
    private Dictionary<string, InternalEntity> _locals;

    public void Run(CompilerContext context)
    {
        _context = context;
        _names = context.NameResolutionService = new NameResolutionService(context.Parameters.References);
        var modules = context.CompileUnit.Modules;
        foreach (var type in modules.SelectMany(m => m.Members).OfType<ClassDefinition>())
            _names.Add((IType) (type.Entity = new InternalClass(type)));
        foreach (var import in modules.SelectMany(m => m.Imports).Where(i => !_names.IsNamespace(i.Namespace)))
            Error(import.Expression, $"Namespace '{import.Namespace}' not found.");
        foreach (var pass in new Action<ClassDefinition>[] { DeclareMembers, BindInitializers, BindBodies })
            foreach (var module in modules)
                foreach (var type in module.Members.OfType<ClassDefinition>())
                {
                    _imports = module.Imports.Select(i => i.Namespace).ToList();
                    _class = (InternalClass) type.Entity;
                    _method = null;
                    _locals = new();
                    pass(type);
                }
        new Parents().Visit(context.CompileUnit);
    }

    private void DeclareMembers(ClassDefinition type)
    {
        type.BaseTypes.ForEach(baseType => BindType(baseType));
        foreach (var field in type.Members.OfType<Field>())
            field.Entity = new InternalField(field.Name, _class) { Type = BindType(field.Type), IsLiteral = field.IsFinal && field.Initializer is LiteralExpression, StaticValue = field.Initializer };
        foreach (var method in type.Members.OfType<Method>())
            method.Entity = new InternalMethod(method.Name, _class)
            {
                Type = BindType(method.ReturnType) ?? new ExternalType(typeof(void)),
                Parameters = method.Parameters.Select(p => (IParameter) (p.Entity = new InternalParameter(p.Name) { Type = BindType(p.Type) })).ToArray()
            };
    }

    private void BindInitializers(ClassDefinition type)
    {
        foreach (var field in type.Members.OfType<Field>().Where(f => f.Initializer != null))
            ((InternalField) field.Entity).Type ??= (field.Initializer = Bind(field.Initializer)).ExpressionType;
    }

    private void BindBodies(ClassDefinition type)
    {
        foreach (var method in type.Members.OfType<Method>())
        {
            _method = method;
            foreach (var parameter in method.Parameters)
                _locals[parameter.Name] = (InternalEntity) parameter.Entity;
            foreach (var local in method.Locals)
                (_locals[local.Name] = (InternalLocal) local.Entity).Type = BindType(((InternalLocal) local.Entity).OriginalDeclaration.Type);
            foreach (var statement in method.Body.Statements.Where(s => s.Expression != null))
                statement.Expression = Bind(statement.Expression);
        }
    }

    private Expression Bind(Expression expression, int argumentCount = -1)
    {
        switch (expression)
        {
            case MemberReferenceExpression member:
                member.Target = Bind(member.Target);
                var owner = member.Target.Entity as NamespaceEntity ?? (IEntity) member.Target.ExpressionType;
                if (owner == null) break;
                member.Entity = owner is IType ownerType ? Lookup(ownerType, member.Name, argumentCount) : TypeNamed(owner.FullName + "." + member.Name) ?? Namespace(owner.FullName + "." + member.Name);
                if (member.Entity == null) Error(member, $"'{member.Name}' is not a member of '{owner.FullName}'.");
                break;
            case ReferenceExpression reference:
                if (_locals.TryGetValue(reference.Name, out var local))
                    reference.Entity = local;
                else if (Lookup(_class, reference.Name, argumentCount) != null)
                    return Bind(new MemberReferenceExpression { Target = new SelfLiteralExpression { LexicalInfo = reference.LexicalInfo, EndSourceLocation = reference.EndSourceLocation },
                        Name = reference.Name, LexicalInfo = reference.LexicalInfo, EndSourceLocation = reference.EndSourceLocation }, argumentCount);
                else if ((reference.Entity = FindType(reference.Name) ?? Namespace(reference.Name)) == null)
                    Error(reference, $"Unknown identifier: '{reference.Name}'.");
                break;
            case MethodInvocationExpression invocation:
                invocation.Target = Bind(invocation.Target, invocation.Arguments.Count);
                for (var i = 0; i < invocation.Arguments.Count; i++)
                    invocation.Arguments[i] = Bind(invocation.Arguments[i]);
                var generic = invocation.Target as GenericReferenceExpression;
                var callee = (generic?.Target ?? invocation.Target).Entity;
                var returned = callee as IType ?? (callee as IMethod)?.ReturnType;
                if (returned is ExternalType { ActualType.IsGenericParameter: true } parameter)
                    returned = generic?.GenericArguments.ElementAtOrDefault(parameter.ActualType.GenericParameterPosition)?.Entity as IType;
                invocation.ExpressionType = returned;
                break;
            case GenericReferenceExpression genericReference:
                genericReference.Target = Bind(genericReference.Target, argumentCount);
                genericReference.GenericArguments.ForEach(argument => BindType(argument));
                break;
            case BinaryExpression assignment:
                assignment.Right = Bind(assignment.Right);
                var name = (assignment.Left as ReferenceExpression)?.Name;
                if (assignment.Left.GetType() == typeof(ReferenceExpression) && _method != null && !_locals.ContainsKey(name) && Lookup(_class, name, -1) == null)
                {
                    var implicitLocal = _locals[name] = new InternalLocal(name, null) { Type = assignment.Right.ExpressionType };
                    _method.Locals.Add(new Local { Name = name, Entity = implicitLocal, LexicalInfo = assignment.Left.LexicalInfo, EndSourceLocation = assignment.Left.EndSourceLocation });
                }
                assignment.Left = Bind(assignment.Left);
                break;
            case LiteralExpression:
                // Every literal that is not a string or self is typed int here, however large its
                // value; the real Boo compiler types an integer literal that does not fit in an
                // int as long.
                expression.ExpressionType = expression is SelfLiteralExpression ? _class : new ExternalType(expression is StringLiteralExpression ? typeof(string) : typeof(int));
                break;
        }
        CheckObsolete(expression);
        expression.ExpressionType ??= expression.Entity is IType type ? type : expression.Entity is IMethod ? null : (expression.Entity as ITypedEntity)?.Type;
        return expression;
    }

    private IType BindType(TypeReference reference)
    {
        if (reference == null) return null;
        var type = FindType(((SimpleTypeReference) reference).Name);
        reference.Entity = type;
        if (type == null) Error(reference, $"Type '{reference}' not found.");
        CheckObsolete(reference);
        return type;
    }

    private IType TypeNamed(string fullName) => _names.ResolveQualifiedName(fullName) as IType ?? _names.ResolveMovedType(fullName);

    private IType FindType(string name) => Primitives.TryGetValue(name, out var primitive) ? new ExternalType(primitive)
        : TypeNamed(name) ?? _imports.Select(import => TypeNamed(import + "." + name)).FirstOrDefault(type => type != null);

    private IEntity Namespace(string name) => _names.IsNamespace(name) ? new NamespaceEntity(name) : null;

    private static IEntity Lookup(IType type, string name, int argumentCount)
    {
        var members = Members(type, name).ToList();
        if (!(members.FirstOrDefault() is IMethod)) return members.FirstOrDefault();
        var methods = members.OfType<IMethod>();
        // The choice goes by argument count alone: the first method with as many parameters as
        // arguments, or the first of all when the count is -1, and null when none matches, so the
        // caller reports a missing member; the real Boo compiler chooses among overloads by the
        // types of the arguments.
        return argumentCount < 0 ? methods.First() : methods.FirstOrDefault(m => m.GetParameters().Length == argumentCount);
    }

    private static IEnumerable<IEntity> Members(IType type, string name) => type switch
    {
        ExternalType external => external.ActualType.GetMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy).Select(Wrap),
        InternalClass internalClass => internalClass.Node.Members.Where(m => m.Name == name).Select(m => m.Entity)
            .Concat(internalClass.Node.BaseTypes.Select(b => b.Entity).OfType<IType>().SelectMany(b => Members(b, name))),
        _ => Enumerable.Empty<IEntity>()
    };

    private static IEntity Wrap(MemberInfo member) => member switch
    {
        PropertyInfo property => new ExternalProperty(property), MethodInfo method => new ExternalMethod(method), FieldInfo field => new ExternalField(field),
        Type type => new ExternalType(type), _ => null
    };

    private void CheckObsolete(Node node)
    {
        var obsolete = ((node.Entity as ExternalEntity)?.MemberInfo ?? (node.Entity as ExternalType)?.ActualType)?.GetCustomAttribute<ObsoleteAttribute>();
        if (obsolete != null && obsolete.IsError) Error(node, $"'{node.Entity.FullName}' is obsolete. {obsolete.Message}");
    }

    private void Error(Node node, string message) => _context.Errors.Add(new CompilerError(node.LexicalInfo, message));

    /// <summary>Gives every node its ParentNode.</summary>
    private class Parents : DepthFirstVisitor
    {
        private Node _parent;

        public override void Visit(Node node)
        {
            if (node == null) return;
            node.ParentNode = _parent;
            _parent = node;
            node.Accept(this);
            _parent = node.ParentNode;
        }
    }
}
