// Stand-in of the Boo compiler: driver, input and pipeline of the parse and bind steps.
using System;
using System.Collections.Generic;
using System.Reflection;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Pipelines;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.TypeSystem;

namespace Boo.Lang.Compiler
{
    public class BooCompiler
    {
        public CompilerParameters Parameters { get; } = new();

        public CompilerContext Run()
        {
            var context = new CompilerContext(Parameters);
            // With no Pipeline set this throws NullReferenceException; the real BooCompiler.Run
            // checks first and throws InvalidOperationException.
            Parameters.Pipeline.Run(context);
            return context;
        }
    }

    public class CompilerParameters
    {
        public bool GenerateInMemory { get; set; }
        public Dictionary<string, string> Defines { get; } = new();
        public List<Assembly> References { get; } = new();
        public List<StringInput> Input { get; } = new();
        public CompilerPipeline Pipeline { get; set; }
    }

    public class CompilerContext(CompilerParameters parameters)
    {
        public CompilerParameters Parameters => parameters;
        public CompileUnit CompileUnit { get; } = new();
        public List<CompilerError> Errors { get; } = new();
        public NameResolutionService NameResolutionService { get; set; }
    }

    public class CompilerError(LexicalInfo lexicalInfo, string message) : Exception(message)
    {
        public LexicalInfo LexicalInfo => lexicalInfo;
        public override string ToString() => $"{lexicalInfo}: {Message}";
    }
}

namespace Boo.Lang.Compiler.IO
{
    public record StringInput(string Name, string Contents);
}

namespace Boo.Lang.Compiler.Pipelines
{
    public class CompilerPipeline
    {
        private readonly List<ICompilerStep> _steps = new();

        /// <summary>Set, never read: the stand-in's steps go on after errors.</summary>
        public bool BreakOnErrors { get; set; }
        public void Add(ICompilerStep step) => _steps.Add(step);
        public void Remove(Type stepType) => _steps.RemoveAll(stepType.IsInstanceOfType);

        public void Run(CompilerContext context)
        {
            _steps.ForEach(step => step.Run(context));
        }
    }

    public class Compile : CompilerPipeline
    {
        /// <summary>
        /// Holds only the parse and bind steps, unlike the real Compile pipeline, which goes on
        /// past parsing into its many semantic steps.
        /// </summary>
        public Compile()
        {
            Add(new Parsing());
            Add(new Binding());
        }
    }
}

namespace Boo.Lang.Compiler.Steps
{
    public interface ICompilerStep
    {
        void Run(CompilerContext context);
    }

    public abstract class AbstractTransformerCompilerStep : DepthFirstVisitor, ICompilerStep
    {
        protected CompilerContext Context { get; private set; }
        protected NameResolutionService NameResolutionService => Context.NameResolutionService;

        public virtual void Run(CompilerContext context)
        {
            Context = context;
            Visit(context.CompileUnit);
        }
    }

    // Steps of the real compiler that lower the tree; the stand-in's pipeline never holds them.
    public class ConstantFolding { }
    public class ExpandPropertiesAndEvents { }
    public class CheckNeverUsedMembers { }
    public class ExpandVarArgsMethodInvocations { }
    public class InjectCallableConversions { }
    public class StricterErrorChecking { }
    public class RemoveDeadCode { }
    public class OptimizeIterationStatements { }
    public class ProcessGenerators { }
    public class NormalizeIterationStatements { }
}
