/*
 * Picks the first MoveToNamespace entry for a type given by its full or short name; Replacement
 * for Playable is "UnityEngine.Playables.Playable", and it throws when no entry matched.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;

namespace BooUpdater;

public class NamespaceChangeMixin(string typeName, IEnumerable<MoveToNamespaceConfig> configurations)
{
    public MoveToNamespaceConfig Config { get; } = configurations.FirstOrDefault(config => config.Source.QualifiedName == typeName || config.Source.Name == typeName);

    public string Replacement => Config.Target + "." + Config.Source.Name;
}
