/*
 * Updates Boo-family scripts in passes over one shared syntax tree. Sources with non-blank
 * contents are compiled through a trimmed Boo pipeline that keeps going past errors, their parsed
 * source locations are corrected, and errors not tagged "(UnityUpgradable)" are logged as
 * warnings. Replacing visitors, chosen by which configuration lists are non-empty and open to
 * post-processing by subclasses, then walk the compile unit and record edits in the context's
 * collector, which are applied to the sources at the end. The compiler field must be created
 * before the parameter and pipeline setup that use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Pipelines;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;

namespace BooUpdater
{
    /// <summary>
    /// Looks up a type by full name across the stored assemblies in the order they were added. It
    /// returns the first match, or null, since GetType is called with throwOnError false.
    /// </summary>
    public class Resolver
    {
        public Resolver()
        {
            Assemblies = new List<Assembly>();
        }

        public Type ResolveType(string typeFQN)
        {
            foreach (var assembly in Assemblies)
            {
                Type resolvedType = assembly.GetType(typeFQN, false);
                if (resolvedType != null)
                    return resolvedType;
            }
            return null;
        }
        public IList<Assembly> Assemblies { get; private set; }
    }

    public class BooUpdater : APIUpdaterBase
    {
        protected BooCompiler _compiler;
        /// <summary>
        /// Static, so every updater instance shares it; each run resets it from the runtime class
        /// name.
        /// </summary>
        internal static bool UpdatingUnityScript = false;

        public BooUpdater(IConfigurationProvider configurationProvider)
            : base(configurationProvider)
        {
        }

        protected override IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, IEnumerable<string> defines, IEnumerable<string> references)
        {
            // Blank or whitespace-only sources are neither compiled nor handed to the collector.
            var validSources = inputs.Where(source => !string.IsNullOrWhiteSpace(source.Contents)).ToArray();
            var context = CompileScripts(validSources, defines, references);

            // True for any derived class whose type name does not contain "BooUpdater"; a plain
            // BooUpdater sets it false.
            UpdatingUnityScript = !GetType().Name.Contains("BooUpdater");

            IEnumerable<ReplacingAstVisitor> pipeline = CreatePipeline(context);
            foreach (ReplacingAstVisitor step in pipeline)
            {
                // In UnityScript mode, once an earlier step has asked for more passes, the method
                // retargeter is skipped in this pass.
                if (StepCannotRunWithMembersNotFoundErrors(step))
                {
                    continue;
                }


                step.Visit(context.CompileUnit);
                // Combined with OR, so a single step asking for another pass marks the whole run.
                RequiresMorePasses |= step.RequiresMorePasses;
            }

            return context.Collector.ApplyOn(validSources);
        }

        internal BooCompiler CreateAndInitializeCompiler(BooUpdateContext context, IEnumerable<SourceFile> inputs, IEnumerable<string> defines, IEnumerable<string> references)
        {
            // The compiler must exist before its parameters and pipeline are set, and inputs are
            // added last.
            _compiler = CreateCompiler();
            SetupCompilerParameters(context, defines, references);
            SetupCompilerPipeline();

            foreach (SourceFile inputSourceFile in inputs)
            {
                // Each source is fed in under its file name, and the same names key the map used
                // to fix source locations.
                _compiler.Parameters.Input.Add(new StringInput(
                    inputSourceFile.FileName,
                    inputSourceFile.Contents));
            }
            return _compiler;
        }

        private BooUpdateContext CompileScripts(IEnumerable<SourceFile> inputs, IEnumerable<string> defines, IEnumerable<string> references)
        {
            BooUpdateContext context = new BooUpdateContext(Configuration, TabSize, GetLanguageTraits())
            {
                Listener = new ConsoleUpdateListener(LogLevel.Debug, "Script Updater")
            };
            CreateAndInitializeCompiler(context, inputs, defines, references);
            var result = _compiler.Run();

            FixParsedSourceLocations(inputs, context.Listener, result);

            ReportCompilerErrors(result, context);
            // Stored on the context so every updating step visits the same tree.
            context.CompileUnit = result.CompileUnit;
            return context;
        }

        protected virtual BooBasedLanguageTraits GetLanguageTraits()
        {
            return BooBasedLanguageTraits.Instance;
        }

        private bool StepCannotRunWithMembersNotFoundErrors(ReplacingAstVisitor step)
        {
            // All three conditions must hold for a step to be skipped.
            return (UpdatingUnityScript && step is MethodRetargeter && RequiresMorePasses);
        }

        private static void ReportCompilerErrors(CompilerContext result, BooUpdateContext context)
        {
            // Errors whose message contains "(UnityUpgradable)" are ignored. The first remaining
            // error's path names the script in the summary warning, then each error is logged on
            // its own.
            var relevantErrors = result.Errors.Where(err => !err.Message.Contains("(UnityUpgradable)"));

            if (!relevantErrors.Any())
                return;

            context.Listener.Log(
                LogLevel.Warning,
                "Script '{0}' has compiler errors. This may cause some updates to not be applied as expected.",
                relevantErrors.First().LexicalInfo.FullPath);

            foreach (var error in relevantErrors)
            {
                context.Listener.Log(LogLevel.Warning, error.ToString().NormalizeForStringFormat());
            }
        }

        protected virtual bool FixExpressionStatements { get { return false; } }

        /// <summary>
        /// Passed both to the update context and to the source location fixer.
        /// </summary>
        protected virtual int TabSize { get { return 4; } }

        /// <summary>
        /// Returns the steps unchanged; subclasses can reorder, add or drop them.
        /// </summary>
        protected virtual ReplacingAstVisitor[] PostProcessPipeline(ReplacingAstVisitor[] pipeline, BooUpdateContext context)
        {
            return pipeline;
        }

        protected virtual void SetupCompilerPipeline()
        {
            // With BreakOnErrors false every remaining step runs even when the code has errors, so
            // a tree is still produced.
            var pipeline = new Compile { BreakOnErrors = false };
            pipeline.Remove(typeof(ConstantFolding));
            pipeline.Remove(typeof(ExpandPropertiesAndEvents));
            pipeline.Remove(typeof(CheckNeverUsedMembers));
            pipeline.Remove(typeof(ExpandVarArgsMethodInvocations));
		    pipeline.Remove(typeof(InjectCallableConversions));
            pipeline.Remove(typeof(StricterErrorChecking));
            pipeline.Remove(typeof(RemoveDeadCode));
            pipeline.Remove(typeof(OptimizeIterationStatements));
            pipeline.Remove(typeof(ProcessGenerators));
            pipeline.Remove(typeof(NormalizeIterationStatements));

            // Resolves string literal type names passed as the single argument of a method call
            pipeline.Add(new AddGetComponentArgumentResolverStep(Configuration));

            // The resolver step is appended after the remaining steps, so argument entities are
            // already bound when it runs.
            _compiler.Parameters.Pipeline = pipeline;
        }

        protected virtual void SetupCompilerParameters(BooUpdateContext context, IEnumerable<string> defines, IEnumerable<string> references)
        {
            _compiler.Parameters.GenerateInMemory = true;            
            
            foreach (var define in defines)
                _compiler.Parameters.Defines.Add(define, "1");
            
            // Every loaded assembly goes both to the compiler and to the context's resolver.
            var referenceCollection = context.Resolver.Assemblies;
            foreach (var assembly in LoadAssembliesToReference(references))
            {
                _compiler.Parameters.References.Add(assembly);

                // Keep a copy of the references loaded for explicit resolution
                referenceCollection.Add(assembly);
            }
        }

        protected Assembly[] LoadAssembliesToReference(IEnumerable<string> references)
        {
            // Reference paths are expanded with their dependencies, then each one is loaded with
            // Assembly.LoadFrom, which throws if a load fails.
            return references
                .CollectAssemblyReferencesAndDependencies()
                .Select(Assembly.LoadFrom)
                .ToArray();
        }

        protected virtual BooCompiler CreateCompiler()
        {
            return new BooCompiler();
        }

        protected virtual IEnumerable<ReplacingAstVisitor> UpdatingPipeline(BooUpdateContext context)
        {
            // The order of these checks is the order the steps run. Only steps whose configuration
            // list is non-empty are created, so an empty configuration gives an empty pipeline.
            if (Configuration.MoveToNamespace.Any())
                yield return new NamespaceChanger(context);

            if (Configuration.PropertiesToReplace.Any())
                yield return new DepricatedComponentPropertyGetterReplacer(context);

            if (Configuration.MemberReferencesToReplace.Any())
                yield return new MemberReferenceReplacer(context);

            if (Configuration.MethodRetargets.Any())
                yield return new MethodRetargeter(context);

            if (Configuration.TypesToReplace.Any())
                yield return new TypeReferenceReplacer(context);

            if (Configuration.StringBasedMethodsToReplace.Any())
                yield return new StringBasedAddComponentReplacer(context);

            if (Configuration.MemberReferencesToRemove.Any())
                yield return new MemberReferenceRemover(context);

            if (Configuration.MethodSignatureChanges.Any())
                yield return new MethodSignatureChanger(context);
        }

        private void FixParsedSourceLocations(IEnumerable<SourceFile> inputs, IAPIUpdaterListener listener, CompilerContext result)
        {
            // ToDictionary throws if two inputs share a file name.
            var sourcesMap = inputs.ToDictionary(input => input.FileName);

            // We can only fix the locations after the Boo compile completes, since Boo only sets the full source
            // location after compiling, rather than just during Parsing
            result.CompileUnit.Accept(NewParsedSourceLocationFixer(listener, sourcesMap));
        }

        protected virtual FixParsedSourceLocations NewParsedSourceLocationFixer(IAPIUpdaterListener listener, Dictionary<string, SourceFile> sources)
        {
            return new FixParsedSourceLocations(TabSize, sources, listener);
        }

        private IEnumerable<ReplacingAstVisitor> CreatePipeline(BooUpdateContext context)
        {
            // Materialized once so each step is built a single time before post-processing.
            var updatingPipeline = UpdatingPipeline(context).ToArray();

            return PostProcessPipeline(updatingPipeline, context);
        }
    }
}
