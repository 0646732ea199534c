/*
 * Bundles what the update visitors share: the configuration, language traits, listener, resolver,
 * the compile unit being walked, and a single edit collector.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using Boo.Lang.Compiler.Ast;

namespace BooUpdater;

public class BooUpdateContext
{
    public BooUpdateContext(IConfigurationProvider configuration, int tabSize, BooBasedLanguageTraits languageTraits)
    {
        Configuration = configuration;
        LanguageTraits = languageTraits;
    }

    public IConfigurationProvider Configuration { get; }
    public BooBasedLanguageTraits LanguageTraits { get; }
    public IAPIUpdaterListener Listener { get; set; }
    public Resolver Resolver { get; } = new Resolver();
    public CompileUnit CompileUnit { get; set; }
    /// <summary>
    /// One collector serves every visitor; each edit is filed under the FileName of the LexicalInfo
    /// passed with it.
    /// </summary>
    public IUpdateCollector<LexicalInfo> Collector { get; } = new UpdateCollector<LexicalInfo>(at => at.FileName);
    public APIUpdaterState State { get; set; }
}
