// Replacement of the host's updater framework: updater base, sources, edit collection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Core
{
    public record SourceFile(string FileName, string Contents);

    [Flags]
    public enum APIUpdaterState { None = 0, ChangedNamespace = 1 }

    public abstract class APIUpdaterBase(IConfigurationProvider configuration)
    {
        public IConfigurationProvider Configuration => configuration;

        public bool RequiresMorePasses { get; protected set; }

        public IEnumerable<SourceFile> Update(IEnumerable<SourceFile> inputs, IEnumerable<string> defines, IEnumerable<string> references)
        {
            RequiresMorePasses = false;
            return RunUpdater(inputs.ToArray(), defines, references);
        }

        protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, IEnumerable<string> defines, IEnumerable<string> references);
    }
}

namespace APIUpdater.Framework.Core.Replacements
{
    public interface IUpdateCollector<T>
    {
        void Replace(SourceRange range, string text, T at, T related = default);
        void Remove(SourceRange range, T at);
        void Insert(SourcePosition position, string text, T at);
        void Move(SourceRange range, SourcePosition to, T at);
        IEnumerable<SourceFile> ApplyOn(IEnumerable<SourceFile> sources);
    }

    /// <summary>Records edits against the original text; applies them once per file by the nesting rules of DESIGN.md.</summary>
    public class UpdateCollector<T>(Func<T, string> fileOf) : IUpdateCollector<T>
    {
        // A Replace has a range and a text, an Insert a destination and a text, a Move both a range and a destination.
        private record Edit(string File, SourcePosition Start, SourcePosition End, string Text, SourcePosition To);

        private readonly List<Edit> _edits = new();

        public void Replace(SourceRange range, string text, T at, T related = default) => Add(new Edit(fileOf(at), range.Start, range.End, text, null));
        public void Remove(SourceRange range, T at) => Replace(range, "", at);
        public void Insert(SourcePosition position, string text, T at) => Add(new Edit(fileOf(at), null, null, text, position));
        public void Move(SourceRange range, SourcePosition to, T at) => Add(new Edit(fileOf(at), range.Start, range.End, null, to));

        private void Add(Edit edit)
        {
            if (!_edits.Contains(edit)) _edits.Add(edit);
        }

        public IEnumerable<SourceFile> ApplyOn(IEnumerable<SourceFile> sources) =>
            sources.Select(source => new SourceFile(source.FileName, Apply(source.Contents, _edits.Where(e => e.File == source.FileName).ToList()))).ToList();

        private static string Apply(string text, List<Edit> edits)
        {
            var lineStarts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
                if (text[i] == '\n') lineStarts.Add(i + 1);
            int Offset(SourcePosition position) => lineStarts[position.Line - 1] + position.Column - 1;
            int Start(Edit edit) => Offset(edit.Start);
            int End(Edit edit) => Offset(edit.End) + 1;

            bool Covers(Edit outer, Edit inner) => Start(outer) <= Start(inner) && End(inner) <= End(outer)
                && (Start(outer) != Start(inner) || End(outer) != End(inner) || edits.IndexOf(outer) < edits.IndexOf(inner));
            bool Holds(Edit outer, Edit point) => Start(outer) < Offset(point.To) && Offset(point.To) < End(outer)
                || Start(outer) == Offset(point.To) && outer.To != null && point.Start == null;
            // The innermost range that holds an edit's range (asPoint false) or its destination (asPoint true).
            Edit Parent(Edit edit, bool asPoint) => edits
                .Where(outer => outer != edit && outer.Start != null && (asPoint ? Holds(outer, edit) : Covers(outer, edit)))
                .OrderBy(outer => End(outer) - Start(outer)).ThenByDescending(edits.IndexOf).FirstOrDefault();

            string Render(Edit parent, int from, int to)
            {
                var points = edits.Where(e => e.To != null && Parent(e, true) == parent).ToList();
                var ranges = edits.Where(e => e.Start != null && Parent(e, false) == parent).ToList();
                var result = new StringBuilder();
                for (var i = from; i <= to;)
                {
                    foreach (var point in points.Where(p => Offset(p.To) == i))
                        result.Append(point.Text ?? Render(point, Start(point), End(point)));
                    if (i == to) break;
                    var range = ranges.FirstOrDefault(r => Start(r) == i);
                    if (range == null)
                        result.Append(text[i++]);
                    else
                    {
                        if (range.To == null) result.Append(range.Text);
                        i = End(range);
                    }
                }
                return result.ToString();
            }

            return Render(null, 0, text.Length);
        }
    }

    public class UniqueNameProvider
    {
        public static readonly UniqueNameProvider Instance = new();
        public string MakeName(string method, int line, int column) => method + "_" + line + "_" + column;
    }
}
