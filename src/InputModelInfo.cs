/*
 * Plain data holders: InputModelInfo names an input type and keeps a list of MemberParseInfo, and
 * each MemberParseInfo records one member's names, forms, type details and a HandlerKind value.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JasperFx.SourceGenerator;

internal sealed class InputModelInfo
{
    public string InputTypeFullName { get; set; } = "";
    public string InputTypeName { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, not null, so members can be added at once.
    /// </summary>
    public List<MemberParseInfo> Members { get; set; } = new();
}

internal sealed class MemberParseInfo
{
    public string Name { get; set; } = "";
    public string TypeFullName { get; set; } = "";
    public string Description { get; set; } = "";
    public string LongForm { get; set; } = "";
    public string ShortForm { get; set; } = "";
    public bool IsField { get; set; }
    public HandlerKind HandlerKind { get; set; }
    public bool LongFormOnly { get; set; }
    public bool IsEnum { get; set; }
    public bool IsNullable { get; set; }
    /// <summary>
    /// Nullable, unlike the string properties above, which default to empty strings.
    /// </summary>
    public string? ElementTypeFullName { get; set; }
    public bool IsArray { get; set; }
    public bool IsElementEnum { get; set; }
    public bool IsNumeric { get; set; }
}

internal enum HandlerKind
{
    Argument,
    EnumerableArgument,
    Flag,
    BooleanFlag,
    EnumerableFlag,
    DictionaryFlag
}
