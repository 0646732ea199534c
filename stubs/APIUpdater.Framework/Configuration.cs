// Replacement of the host's updater framework: configuration.
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration;

public interface IConfigurationProvider
{
    IEnumerable<MoveToNamespaceConfig> MoveToNamespace { get; }
    IEnumerable<PropertyReplacementConfig> PropertiesToReplace { get; }
    IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }
    IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; }
    IEnumerable<TypeReplacementConfig> TypesToReplace { get; }
    IEnumerable<MemberReferenceSpec> StringBasedMethodsToReplace { get; }
    IEnumerable<MemberReferenceSpec> MemberReferencesToRemove { get; }
    IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; }
}

public class ConfigurationProvider : IConfigurationProvider
{
    public IEnumerable<MoveToNamespaceConfig> MoveToNamespace { get; set; } = [];
    public IEnumerable<PropertyReplacementConfig> PropertiesToReplace { get; set; } = [];
    public IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; set; } = [];
    public IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; set; } = [];
    public IEnumerable<TypeReplacementConfig> TypesToReplace { get; set; } = [];
    public IEnumerable<MemberReferenceSpec> StringBasedMethodsToReplace { get; set; } = [];
    public IEnumerable<MemberReferenceSpec> MemberReferencesToRemove { get; set; } = [];
    public IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = [];
}

public record TypeSpec(string Namespace, string Name)
{
    public string QualifiedName => string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;
    public override string ToString() => QualifiedName;
}

/// <summary>Matches compares the parameter types' full names only when both sides have them.</summary>
public record MemberReferenceSpec(TypeSpec DeclaringType, string MemberName, string[] ParameterTypes = null)
{
    public bool Matches(MemberReferenceSpec other) => DeclaringType.QualifiedName == other.DeclaringType.QualifiedName && MemberName == other.MemberName
        && (ParameterTypes == null || other.ParameterTypes == null || ParameterTypes.SequenceEqual(other.ParameterTypes));
    public override string ToString() => DeclaringType + "." + MemberName;
}

public record MoveToNamespaceConfig(TypeSpec Source, string Target, bool ForceUpdateRound);
public record PropertyReplacementConfig(MemberReferenceSpec Source, string PropertyType);
public record MemberReferenceReplacementConfig(MemberReferenceSpec Source, MemberReferenceSpec Target);
public record TypeReplacementConfig(TypeSpec Source, TypeSpec Target);
public record MethodSignatureChangeConfig(MemberReferenceSpec Source, int[] Removals, bool ForceUpdateRound);
