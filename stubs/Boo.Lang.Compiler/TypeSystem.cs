// Stand-in of the Boo compiler: the entities the binder gives the tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem.Internal;
using Boo.Lang.Compiler.TypeSystem.Reflection;

namespace Boo.Lang.Compiler.TypeSystem
{
    public enum EntityType { Type, Namespace, Method, Constructor, Property, Field, Event, Local, Parameter }

    public interface IEntity { string Name { get; } string FullName { get; } EntityType EntityType { get; } }
    public interface IType : IEntity { }
    public interface ITypedEntity : IEntity { IType Type { get; } }
    public interface IMember : ITypedEntity { IType DeclaringType { get; } }
    public interface IParameter : ITypedEntity { }
    public interface IMethod : IMember { IType ReturnType { get; } IParameter[] GetParameters(); }

    public class NamespaceEntity(string fullName) : IEntity
    {
        public string Name => fullName;
        public string FullName => fullName;
        public EntityType EntityType => EntityType.Namespace;
    }

    /// <summary>Types by full name in the referenced assemblies and the scripts, and the names they moved from.</summary>
    public class NameResolutionService
    {
        private readonly Dictionary<string, IType> _types = new(), _movedTypes = new();
        private readonly HashSet<string> _namespaces = new();

        public NameResolutionService(IEnumerable<Assembly> references)
        {
            foreach (var type in references.SelectMany(assembly => assembly.GetExportedTypes()))
            {
                _types.TryAdd(type.FullName, new ExternalType(type));
                AddNamespace(type.Namespace);
                var movedFrom = type.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType.Name == "MovedFromAttribute")?.ConstructorArguments[0].Value as string;
                if (movedFrom == null) continue;
                _movedTypes[movedFrom + "." + type.Name] = new ExternalType(type);
                AddNamespace(movedFrom);
            }
        }

        private void AddNamespace(string name)
        {
            for (; !string.IsNullOrEmpty(name); name = name.Substring(0, Math.Max(0, name.LastIndexOf('.'))))
                _namespaces.Add(name);
        }

        internal void Add(IType type) => _types[type.FullName] = type;
        public IEntity ResolveQualifiedName(string name) => _types.GetValueOrDefault(name);
        internal IType ResolveMovedType(string name) => _movedTypes.GetValueOrDefault(name);
        internal bool IsNamespace(string name) => _namespaces.Contains(name);
    }
}

namespace Boo.Lang.Compiler.TypeSystem.Reflection
{
    public class ExternalType(Type type) : IType
    {
        public Type ActualType => type;
        public string Name => type.Name;
        public string FullName => type == typeof(string) ? "string" : type.FullName;
        public EntityType EntityType => EntityType.Type;
    }

    public abstract class ExternalEntity(MemberInfo member, EntityType entityType, Type type) : IMember
    {
        public MemberInfo MemberInfo => member;
        public EntityType EntityType => entityType;
        /// <summary>
        /// Each read makes a new ExternalType, as DeclaringType does below, so two entities for one
        /// System.Type are not the same object here; the real Boo type system maps each System.Type
        /// to one cached entity.
        /// </summary>
        public IType Type => type == null ? null : new ExternalType(type);
        public string Name => member.Name;
        public string FullName => DeclaringType.FullName + "." + Name;
        public IType DeclaringType => new ExternalType(member.DeclaringType);
    }

    public class ExternalProperty(PropertyInfo property) : ExternalEntity(property, EntityType.Property, property.PropertyType);
    public class ExternalField(FieldInfo field) : ExternalEntity(field, EntityType.Field, field.FieldType);

    public class ExternalMethod(MethodInfo method) : ExternalEntity(method, EntityType.Method, method.ReturnType), IMethod
    {
        public IType ReturnType => Type;
        /// <summary>
        /// Reflected parameters come back as InternalParameter objects here; the real Boo type
        /// system wraps them in ExternalParameter.
        /// </summary>
        public IParameter[] GetParameters() => method.GetParameters().Select(p => new InternalParameter(p.Name) { Type = new ExternalType(p.ParameterType) }).ToArray();
    }
}

namespace Boo.Lang.Compiler.TypeSystem.Internal
{
    public class InternalClass(ClassDefinition node) : IType
    {
        public ClassDefinition Node => node;
        public string Name => node.Name;
        /// <summary>
        /// The full name is the bare class name here; in the real Boo compiler it includes the
        /// namespace the module declares.
        /// </summary>
        public string FullName => node.Name;
        public EntityType EntityType => EntityType.Type;
    }

    /// <summary>What the scripts declare: fields, methods, parameters and locals.</summary>
    public abstract class InternalEntity(string name, EntityType entityType, IType declaringType) : IMember
    {
        public string Name => name;
        public string FullName => declaringType == null ? name : declaringType.FullName + "." + name;
        public EntityType EntityType => entityType;
        public IType DeclaringType => declaringType;
        public IType Type { get; set; }
    }

    public class InternalField(string name, IType declaringType) : InternalEntity(name, EntityType.Field, declaringType)
    {
        public bool IsLiteral { get; set; }
        public object StaticValue { get; set; }
    }

    public class InternalMethod(string name, IType declaringType) : InternalEntity(name, EntityType.Method, declaringType), IMethod
    {
        public IParameter[] Parameters { get; set; }
        public IType ReturnType => Type;
        public IParameter[] GetParameters() => Parameters;
    }

    public class InternalParameter(string name) : InternalEntity(name, EntityType.Parameter, null), IParameter;

    public class InternalLocal(string name, Declaration originalDeclaration) : InternalEntity(name, EntityType.Local, null)
    {
        public Declaration OriginalDeclaration => originalDeclaration;
    }
}

namespace Boo.Lang.Compiler.TypeSystem.Generics
{
    /// <summary>The binder makes none: generic types are outside the subset it parses.</summary>
    public class GenericConstructedType(IType definition) : IType
    {
        public IType GenericDefinition => definition;
        public GenericConstructedType ConstructedInfo => this;
        public string Name => definition.Name;
        public string FullName => definition.FullName;
        public EntityType EntityType => EntityType.Type;
    }
}

namespace Boo.Lang.Compiler.TypeSystem.Builders
{
    // The stand-in builds no code, so it has no builders; a namespace needs a type to reach other assemblies.
    internal class NoBuilders { }
}
