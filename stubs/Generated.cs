// Stand-in for the runtime library that the generated code compiles against: only the members it names.
using JasperFx.CommandLine.Parsing;

namespace JasperFx.CommandLine.Parsing.Generated;

/// <summary>
/// The long and short forms of a flag.
/// </summary>
public sealed class FlagAliases
{
    public string LongForm { get; set; } = "";

    public string ShortForm { get; set; } = "";

    public bool LongFormOnly { get; set; }
}

/// <summary>
/// A positional argument of type T.
/// </summary>
public sealed class GeneratedArgument<T> : ITokenHandler
{
    public GeneratedArgument(string name, string description, Action<object, T> setter, Func<string, T> converter, bool isEnum, bool isNumeric)
    {
        Name = name;
        Description = description;
        Setter = setter;
        Converter = converter;
        IsEnum = isEnum;
        IsNumeric = isNumeric;
    }

    public string Name { get; }
    public string Description { get; }
    public Action<object, T> Setter { get; }
    public Func<string, T> Converter { get; }
    public bool IsEnum { get; }
    public bool IsNumeric { get; }
}

/// <summary>
/// A positional argument that takes the remaining values, each converted to T.
/// </summary>
public sealed class GeneratedEnumerableArgument<T> : ITokenHandler
{
    public GeneratedEnumerableArgument(string name, string description, Action<object, List<T>> setter, Func<string, T> converter)
    {
        Name = name;
        Description = description;
        Setter = setter;
        Converter = converter;
    }

    public string Name { get; }
    public string Description { get; }
    public Action<object, List<T>> Setter { get; }
    public Func<string, T> Converter { get; }
}

/// <summary>
/// A flag followed by one value of type T.
/// </summary>
public sealed class GeneratedFlag<T> : ITokenHandler
{
    public GeneratedFlag(string name, string description, FlagAliases aliases, Action<object, T> setter, Func<string, T> converter, bool isEnum)
    {
        Name = name;
        Description = description;
        Aliases = aliases;
        Setter = setter;
        Converter = converter;
        IsEnum = isEnum;
    }

    public string Name { get; }
    public string Description { get; }
    public FlagAliases Aliases { get; }
    public Action<object, T> Setter { get; }
    public Func<string, T> Converter { get; }
    public bool IsEnum { get; }
}

/// <summary>
/// A flag with no value that sets its member to true.
/// </summary>
public sealed class GeneratedBooleanFlag : ITokenHandler
{
    public GeneratedBooleanFlag(string name, string description, FlagAliases aliases, Action<object> setter)
    {
        Name = name;
        Description = description;
        Aliases = aliases;
        Setter = setter;
    }

    public string Name { get; }
    public string Description { get; }
    public FlagAliases Aliases { get; }
    public Action<object> Setter { get; }
}

/// <summary>
/// A flag followed by several values, each converted to T.
/// </summary>
public sealed class GeneratedEnumerableFlag<T> : ITokenHandler
{
    public GeneratedEnumerableFlag(string name, string description, FlagAliases aliases, Action<object, List<T>> setter, Func<string, T> converter)
    {
        Name = name;
        Description = description;
        Aliases = aliases;
        Setter = setter;
        Converter = converter;
    }

    public string Name { get; }
    public string Description { get; }
    public FlagAliases Aliases { get; }
    public Action<object, List<T>> Setter { get; }
    public Func<string, T> Converter { get; }
}

/// <summary>
/// A flag followed by key:value pairs, read and written through its member.
/// </summary>
public sealed class GeneratedDictionaryFlag : ITokenHandler
{
    public GeneratedDictionaryFlag(string name, string description, FlagAliases aliases, Func<object, IDictionary<string, string>> getter, Action<object, IDictionary<string, string>> setter)
    {
        Name = name;
        Description = description;
        Aliases = aliases;
        Getter = getter;
        Setter = setter;
    }

    public string Name { get; }
    public string Description { get; }
    public FlagAliases Aliases { get; }
    public Func<object, IDictionary<string, string>> Getter { get; }
    public Action<object, IDictionary<string, string>> Setter { get; }
}
