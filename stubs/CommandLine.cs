// Stand-in for the runtime library that the generated code compiles against: only the members it names.
namespace JasperFx.CommandLine;

/// <summary>
/// A command whose input type T gets a generated parser.
/// </summary>
public abstract class JasperFxCommand<T>
{
}

/// <summary>
/// An asynchronous command whose input type T gets a generated parser.
/// </summary>
public abstract class JasperFxAsyncCommand<T>
{
}

/// <summary>
/// Leaves the marked input member out of the generated parser.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class IgnoreOnCommandLineAttribute : Attribute
{
}

/// <summary>
/// Gives an input member's description.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class DescriptionAttribute : Attribute
{
    public DescriptionAttribute(string description)
    {
    }
}

/// <summary>
/// Makes an input member a flag and names its long and one-letter forms.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class FlagAliasAttribute : Attribute
{
    public FlagAliasAttribute()
    {
    }

    public FlagAliasAttribute(string longAlias, char oneLetterAlias)
    {
        LongAlias = longAlias;
        OneLetterAlias = oneLetterAlias;
    }

    public FlagAliasAttribute(string longAlias, bool longAliasOnly = false)
    {
        LongAlias = longAlias;
        LongAliasOnly = longAliasOnly;
    }

    public FlagAliasAttribute(char oneLetterAlias)
    {
        OneLetterAlias = oneLetterAlias;
    }

    public string? LongAlias { get; set; }

    public char OneLetterAlias { get; set; }

    public bool LongAliasOnly { get; set; }
}
