// Stand-in for the runtime library that the generated code compiles against: only the members it names.
namespace JasperFx.CommandLine.Parsing;

/// <summary>
/// One handler of a command line token, built by a generated parser.
/// </summary>
public interface ITokenHandler
{
}

/// <summary>
/// A parser that the InputParserGenerator writes for an input type.
/// </summary>
public interface IGeneratedInputParser
{
    Type InputType { get; }

    List<ITokenHandler> BuildHandlers();
}

/// <summary>
/// Holds the generated parsers, keyed by their input type; the generated module initializer fills it.
/// </summary>
public static class GeneratedParserRegistry
{
    private static readonly Dictionary<Type, IGeneratedInputParser> Parsers = new();

    public static void Register(IGeneratedInputParser parser)
    {
        Parsers[parser.InputType] = parser;
    }

    public static IGeneratedInputParser? Find(Type inputType)
    {
        return Parsers.TryGetValue(inputType, out var parser) ? parser : null;
    }
}
