// Stand-in of the Boo compiler: parser of the subset in DESIGN.md, less generic and array types; a tab moves to the next stop of 4.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.TypeSystem.Internal;

namespace Boo.Lang.Compiler.Steps;

public class Parsing : ICompilerStep
{
    private record Token(string Text, int Line, int Column, int EndColumn)
    {
        public bool IsName => char.IsLetter(Text[0]) || Text[0] == '_';
    }

    private static readonly Regex TokenPattern = new(@"\G(?:'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|\w+|[.,:;=()\[\]])");

    private string _fileName;
    private List<Token> _tokens;
    private int _position;

    public void Run(CompilerContext context)
    {
        foreach (var input in context.Parameters.Input)
        {
            _fileName = input.Name;
            var module = new Module { LexicalInfo = new LexicalInfo(_fileName) };
            context.CompileUnit.Modules.Add(module);
            var blocks = new Stack<(int Column, Node Owner)>();
            blocks.Push((0, module));
            var lines = input.Contents.Split('\n');
            for (var line = 1; line <= lines.Length; line++)
                try
                {
                    Tokenize(lines[line - 1], line);
                    if (_tokens.Count == 0) continue;
                    while (_tokens[0].Column <= blocks.Peek().Column) blocks.Pop();
                    var owner = blocks.Peek().Owner;
                    if (owner is Method method)
                        ParseStatements(method);
                    else if (owner is ClassDefinition owningClass)
                    {
                        TypeMember member = Accept("pass") != null ? null : Is("def") ? ParseMethod() : ParseField();
                        if (member != null) owningClass.Members.Add(member);
                        if (member is Method) blocks.Push((_tokens[0].Column, member));
                    }
                    else if (Accept("import") != null)
                        module.Imports.Add(Locate(new Import { Expression = ParseExpression() }, _tokens[0], Last));
                    else
                    {
                        Expect("class");
                        var type = new ClassDefinition { Name = Name().Text, BaseTypes = Accept("(") != null ? Items(ParseType, ")") : new() };
                        Expect(":");
                        module.Members.Add(type);
                        blocks.Push((_tokens[0].Column, type));
                    }
                    if (_position < _tokens.Count) throw Unexpected(_tokens[_position]);
                }
                catch (CompilerError error)
                {
                    context.Errors.Add(error);
                }
        }
    }

    private void Tokenize(string line, int lineNumber)
    {
        var columns = new int[line.Length];
        for (int i = 0, column = 1; i < line.Length; column = line[i++] == '\t' ? (column - 1) / 4 * 4 + 5 : column + 1)
            columns[i] = column;
        _tokens = new();
        _position = 0;
        for (var i = 0; i < line.Length && line[i] != '#'; i++)
        {
            if (char.IsWhiteSpace(line[i])) continue;
            var match = TokenPattern.Match(line, i);
            if (!match.Success) throw new CompilerError(new LexicalInfo(_fileName, lineNumber, columns[i]), $"Unexpected character '{line[i]}'.");
            _tokens.Add(new Token(match.Value, lineNumber, columns[i], columns[i += match.Length - 1]));
        }
    }

    private Token Last => _tokens[_position - 1];
    private bool Is(string text) => _position < _tokens.Count && _tokens[_position].Text == text;
    private Token Accept(string text) => Is(text) ? _tokens[_position++] : null;

    private Token Next() => _position < _tokens.Count ? _tokens[_position++]
        : throw new CompilerError(new LexicalInfo(_fileName, Last.Line, Last.EndColumn + 1), "Unexpected end of line.");

    private Token Expect(string text) => Next() is var token && token.Text == text ? token : throw Unexpected(token);
    private Token Name() => Next() is var token && token.IsName ? token : throw Unexpected(token);
    private CompilerError Unexpected(Token token) => new(new LexicalInfo(_fileName, token.Line, token.Column), $"Unexpected token: '{token.Text}'.");

    private T Locate<T>(T node, Token start, Token end) where T : Node
    {
        node.LexicalInfo = new LexicalInfo(_fileName, start.Line, start.Column);
        node.EndSourceLocation = new SourceLocation(end.Line, end.EndColumn);
        return node;
    }

    private List<T> Items<T>(Func<T> item, string close)
    {
        var items = new List<T>();
        if (!Is(close))
            do items.Add(item()); while (Accept(",") != null);
        Expect(close);
        return items;
    }

    private Method ParseMethod()
    {
        Expect("def");
        var method = new Method { Name = Name().Text };
        Expect("(");
        method.Parameters = Items(() =>
        {
            var name = Name();
            Expect("as");
            return Locate(new ParameterDeclaration { Name = name.Text, Type = ParseType() }, name, Last);
        }, ")");
        method.ReturnType = Accept("as") != null ? ParseType() : null;
        Expect(":");
        return method;
    }

    private Field ParseField()
    {
        Accept("static");
        var isFinal = Accept("final") != null;
        var name = Name();
        return Locate(new Field { Name = name.Text, IsFinal = isFinal, Type = Accept("as") != null ? ParseType() : null, Initializer = Accept("=") != null ? ParseExpression() : null }, name, Last);
    }

    private void ParseStatements(Method method)
    {
        do
        {
            var first = Next();
            Statement statement;
            if (first.Text == "pass") continue;
            if (first.Text == "return")
                statement = new ReturnStatement { Expression = _position < _tokens.Count && !Is(";") ? ParseExpression() : null };
            else
            {
                Expression expression;
                if (first.IsName && Accept("as") != null)
                {
                    var declaration = Locate(new Declaration { Name = first.Text, Type = ParseType() }, first, Last);
                    method.Locals.Add(Locate(new Local { Name = first.Text, Entity = new InternalLocal(first.Text, declaration) }, first, first));
                    if (!Is("=")) continue;
                    expression = Locate(new ReferenceExpression { Name = first.Text }, first, first);
                }
                else
                {
                    _position--;
                    expression = ParseExpression();
                }
                if (Accept("=") != null)
                    expression = Locate(new BinaryExpression { Left = expression, Right = ParseExpression() }, first, Last);
                statement = new ExpressionStatement { Expression = expression };
            }
            method.Body.Statements.Add(Locate(statement, first, Last));
        } while (Accept(";") != null);
    }

    private Expression ParseExpression()
    {
        var first = Next();
        // Both quote kinds give a plain string unescaped by Regex.Unescape; in real Boo a
        // double-quoted string holding ${...} is interpolated, while here that text stays as
        // written.
        Expression expression = first.Text[0] is '\'' or '"' ? new StringLiteralExpression { Value = Regex.Unescape(first.Text[1..^1]) }
            : char.IsDigit(first.Text[0]) ? new IntegerLiteralExpression { Value = long.Parse(first.Text) }
            : first.Text == "self" ? new SelfLiteralExpression()
            : first.IsName ? new ReferenceExpression { Name = first.Text }
            : throw Unexpected(first);
        Locate(expression, first, first);
        while (true)
            if (Accept(".") != null)
                expression = Locate(new MemberReferenceExpression { Target = expression, Name = Name().Text }, Last, Last);
            else if (Accept("(") is Token open)
                expression = Locate(new MethodInvocationExpression { Target = expression, Arguments = Items(ParseExpression, ")") }, open, Last);
            else if (Accept("[") != null && Expect("of") != null)
                expression = Locate(new GenericReferenceExpression { Target = expression, GenericArguments = Items(ParseType, "]") }, first, Last);
            else return expression;
    }

    private TypeReference ParseType()
    {
        var first = Name();
        var name = first.Text;
        while (Accept(".") != null) name += "." + Name().Text;
        return Locate(new SimpleTypeReference { Name = name }, first, Last);
    }
}
