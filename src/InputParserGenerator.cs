using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JasperFx.SourceGenerator;

[Generator]
public sealed class InputParserGenerator : IIncrementalGenerator
{
    // Fully qualified names as they appear in the source
    private const string JasperFxCommandName = "JasperFx.CommandLine.JasperFxCommand<T>";
    private const string JasperFxAsyncCommandName = "JasperFx.CommandLine.JasperFxAsyncCommand<T>";
    private const string IgnoreAttributeName = "JasperFx.CommandLine.IgnoreOnCommandLineAttribute";
    private const string FlagAliasAttributeName = "JasperFx.CommandLine.FlagAliasAttribute";
    private const string DescriptionAttributeName = "JasperFx.CommandLine.DescriptionAttribute";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var inputModels = context.SyntaxProvider
            .CreateSyntaxProvider(
                predicate: static (node, _) => node is ClassDeclarationSyntax { Modifiers: var m } cls
                                               && !m.Any(SyntaxKind.AbstractKeyword)
                                               && !m.Any(SyntaxKind.StaticKeyword)
                                               && cls.BaseList is not null,
                transform: static (ctx, ct) => ExtractInputType(ctx, ct))
            .Where(static info => info is not null);

        context.RegisterSourceOutput(
            inputModels.Collect(),
            static (spc, inputs) => Execute(spc, inputs!));
    }

    private static InputModelInfo? ExtractInputType(GeneratorSyntaxContext ctx, CancellationToken ct)
    {
        var classDecl = (ClassDeclarationSyntax)ctx.Node;
        var symbol = ctx.SemanticModel.GetDeclaredSymbol(classDecl, ct) as INamedTypeSymbol;
        if (symbol is null || symbol.IsAbstract)
        {
            return null;
        }

        // Walk the base type chain looking for JasperFxCommand<TInput> or JasperFxAsyncCommand<TInput>
        var inputType = FindInputType(symbol);
        if (inputType is null || !IsReferenceable(inputType))
        {
            return null;
        }

        var members = CollectMembers(inputType);
        if (members.Count == 0)
        {
            return null;
        }

        return new InputModelInfo
        {
            InputTypeFullName = inputType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
            InputTypeName = GetSafeTypeName(inputType),
            Members = members,
        };
    }

    private static INamedTypeSymbol? FindInputType(INamedTypeSymbol commandSymbol)
    {
        var baseType = commandSymbol.BaseType;
        while (baseType is not null)
        {
            var originalDef = baseType.OriginalDefinition?.ToDisplayString();
            if (originalDef == JasperFxCommandName || originalDef == JasperFxAsyncCommandName)
            {
                if (baseType.TypeArguments.Length > 0
                    && baseType.TypeArguments[0] is INamedTypeSymbol inputNamedType)
                {
                    return inputNamedType;
                }
            }

            baseType = baseType.BaseType;
        }

        return null;
    }

    /// <summary>
    /// Returns true if the type can be directly referenced from generated code (public/internal and all enclosing types are public/internal).
    /// </summary>
    private static bool IsReferenceable(INamedTypeSymbol symbol)
    {
        for (var current = symbol; current is not null; current = current.ContainingType)
        {
            var acc = current.DeclaredAccessibility;
            if (acc != Accessibility.Public && acc != Accessibility.Internal && acc != Accessibility.ProtectedOrInternal)
            {
                return false;
            }
        }

        return true;
    }

    private static string GetSafeTypeName(INamedTypeSymbol type)
    {
        return type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat.WithGlobalNamespaceStyle(SymbolDisplayGlobalNamespaceStyle.Omitted))
            .Replace(".", "_")
            .Replace("<", "_")
            .Replace(">", "_")
            .Replace(",", "_")
            .Replace(" ", "");
    }

    /// <summary>
    /// Walks the type and its base types, collecting public, settable, non-ignored instance properties and public, non-ignored instance fields.
    /// </summary>
    private static List<MemberParseInfo> CollectMembers(INamedTypeSymbol inputType)
    {
        var members = new List<MemberParseInfo>();
        var seenNames = new HashSet<string>();

        var current = inputType;
        while (current is not null && current.SpecialType != SpecialType.System_Object)
        {
            foreach (var member in current.GetMembers())
            {
                if (member is IPropertySymbol prop)
                {
                    if (prop.IsStatic || prop.DeclaredAccessibility != Accessibility.Public
                                      || prop.SetMethod is null || prop.SetMethod.IsInitOnly
                                      || prop.SetMethod.DeclaredAccessibility is not (Accessibility.Public or Accessibility.Internal or Accessibility.ProtectedOrInternal)
                                      || !seenNames.Add(prop.Name))
                    {
                        continue;
                    }

                    var info = AnalyzeMember(prop.Name, prop.Type, prop.GetAttributes(), isField: false);
                    if (info is not null)
                    {
                        members.Add(info);
                    }
                }
                else if (member is IFieldSymbol field)
                {
                    if (field.IsStatic || field.IsConst || field.IsReadOnly
                                       || field.DeclaredAccessibility != Accessibility.Public
                                       || !seenNames.Add(field.Name))
                    {
                        continue;
                    }

                    var info = AnalyzeMember(field.Name, field.Type, field.GetAttributes(), isField: true);
                    if (info is not null)
                    {
                        members.Add(info);
                    }
                }
            }

            current = current.BaseType;
        }

        return members;
    }

    private static MemberParseInfo? AnalyzeMember(string name, ITypeSymbol type, ImmutableArray<AttributeData> attributes, bool isField)
    {
        // Skip members with the Ignore attribute
        var hasIgnore = attributes.Any(a =>
            a.AttributeClass?.ToDisplayString() == IgnoreAttributeName);
        if (hasIgnore)
        {
            return null; // Signal that this member should be skipped
        }

        var typeFullName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        var description = name;
        string? longAlias = null;
        char? oneLetterAlias = null;
        var longFormOnly = false;

        foreach (var attr in attributes)
        {
            var attrName = attr.AttributeClass?.ToDisplayString();

            if (attrName == DescriptionAttributeName && attr.ConstructorArguments.Length > 0)
            {
                if (attr.ConstructorArguments[0].Value is string desc)
                {
                    description = desc;
                }
            }
            else if (attrName == FlagAliasAttributeName)
            {
                foreach (var arg in attr.ConstructorArguments)
                {
                    if (arg.Value is string str)
                    {
                        longAlias = str;
                    }
                    else if (arg.Value is char c)
                    {
                        oneLetterAlias = c;
                    }
                    else if (arg.Value is bool b)
                    {
                        longFormOnly = b;
                    }
                }

                foreach (var namedArg in attr.NamedArguments)
                {
                    if (namedArg.Key == "LongAlias" && namedArg.Value.Value is string ls)
                    {
                        longAlias = ls;
                    }
                    else if (namedArg.Key == "OneLetterAlias" && namedArg.Value.Value is char c)
                    {
                        oneLetterAlias = c;
                    }
                    else if (namedArg.Key == "LongAliasOnly" && namedArg.Value.Value is bool ln)
                    {
                        longFormOnly = ln;
                    }
                }
            }
        }

        var hasFlagAlias = attributes.Any(a =>
            a.AttributeClass?.ToDisplayString() == FlagAliasAttributeName);
        var isFlag = name.EndsWith("Flag") || hasFlagAlias;
        var isBool = type.SpecialType == SpecialType.System_Boolean;
        var isDict = IsDictionaryOfStringString(type);
        var isEnumerable = IsEnumerableButNotString(type);
        var isEnum = type.TypeKind == TypeKind.Enum;
        var isNullableEnum = IsNullableEnum(type);

        var handlerKind = DetermineHandlerKind(isFlag, isBool, isDict, isEnumerable);

        var rawName = RemoveFlagSuffix(name);
        var splitName = SplitPascalCaseAndAddHyphens(rawName);
        var longForm = (longAlias ?? splitName).ToLower();
        var shortForm = (oneLetterAlias?.ToString() ?? char.ToLower(splitName[0]).ToString());

        var elementType = isEnumerable ? GetEnumerableElementType(type) : null;
        var elementTypeName = elementType?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

        return new MemberParseInfo
        {
            Name = name,
            TypeFullName = typeFullName,
            Description = description,
            IsField = isField,
            HandlerKind = handlerKind,
            LongForm = "--" + longForm,
            ShortForm = "-" + shortForm,
            LongFormOnly = longFormOnly,
            IsEnum = isEnum || isNullableEnum,
            IsNullable = type.NullableAnnotation == NullableAnnotation.Annotated
                            || IsNullableValueType(type),
            ElementTypeFullName = elementTypeName,
            IsArray = type is IArrayTypeSymbol,
            IsElementEnum = elementType?.TypeKind == TypeKind.Enum,
            IsNumeric = IsNumericType(type),
        };
    }

    private static HandlerKind DetermineHandlerKind(bool isFlag, bool isBool, bool isDict, bool isEnumerable)
    {
        if (!isFlag)
        {
            return isEnumerable ? HandlerKind.EnumerableArgument : HandlerKind.Argument;
        }

        if (isDict)
        {
            return HandlerKind.DictionaryFlag;
        }

        if (isEnumerable)
        {
            return HandlerKind.EnumerableFlag;
        }

        if (isBool)
        {
            return HandlerKind.BooleanFlag;
        }

        return HandlerKind.Flag;
    }

    private static bool IsDictionaryOfStringString(ITypeSymbol type)
    {
        if (type is not INamedTypeSymbol named)
        {
            return false;
        }

        if (named.OriginalDefinition.ToDisplayString() == "System.Collections.Generic.IDictionary<TKey, TValue>"
            && named.TypeArguments.Length == 2
            && named.TypeArguments[0].SpecialType == SpecialType.System_String
            && named.TypeArguments[1].SpecialType == SpecialType.System_String)
        {
            return true;
        }

        // Also check for Dictionary<string, string>
        if (named.OriginalDefinition.ToDisplayString() == "System.Collections.Generic.Dictionary<TKey, TValue>"
            && named.TypeArguments.Length == 2
            && named.TypeArguments[0].SpecialType == SpecialType.System_String
            && named.TypeArguments[1].SpecialType == SpecialType.System_String)
        {
            return true;
        }

        // Also check for implemented IDictionary<string, string> interfaces
        foreach (var iface in named.AllInterfaces)
        {
            if (iface.OriginalDefinition.ToDisplayString() == "System.Collections.Generic.IDictionary<TKey, TValue>"
                && iface.TypeArguments.Length == 2
                && iface.TypeArguments[0].SpecialType == SpecialType.System_String
                && iface.TypeArguments[1].SpecialType == SpecialType.System_String)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsEnumerableButNotString(ITypeSymbol type)
    {
        if (type.SpecialType == SpecialType.System_String)
        {
            return false;
        }

        if (type is INamedTypeSymbol named)
        {
            if (named.OriginalDefinition.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T)
            {
                return true;
            }

            // Check if it implements IEnumerable<T>
            foreach (var iface in named.AllInterfaces)
            {
                if (iface.OriginalDefinition.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T)
                {
                    return true;
                }
            }
        }

        if (type is IArrayTypeSymbol)
        {
            return true;
        }

        return false;
    }

    private static ITypeSymbol? GetEnumerableElementType(ITypeSymbol type)
    {
        if (type is IArrayTypeSymbol arrayType)
        {
            return arrayType.ElementType;
        }

        if (type is INamedTypeSymbol named)
        {
            if (named.TypeArguments.Length > 0)
            {
                return named.TypeArguments[0];
            }

            foreach (var iface in named.AllInterfaces)
            {
                if (iface.OriginalDefinition.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T
                    && iface.TypeArguments.Length > 0)
                {
                    return iface.TypeArguments[0];
                }
            }
        }

        return null;
    }

    private static bool IsNullableValueType(ITypeSymbol type)
    {
        return type is INamedTypeSymbol named
            && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T;
    }

    private static bool IsNullableEnum(ITypeSymbol type)
    {
        if (type is INamedTypeSymbol named
            && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
            && named.TypeArguments.Length > 0)
        {
            return named.TypeArguments[0].TypeKind == TypeKind.Enum;
        }

        return false;
    }

    private static bool IsNumericType(ITypeSymbol type)
    {
        return type.SpecialType is
            SpecialType.System_SByte or
            SpecialType.System_Byte or
            SpecialType.System_Int16 or
            SpecialType.System_UInt16 or
            SpecialType.System_Int32 or
            SpecialType.System_UInt32 or
            SpecialType.System_Int64 or
            SpecialType.System_UInt64 or
            SpecialType.System_Single or
            SpecialType.System_Double or
            SpecialType.System_Decimal;
    }

    private static string RemoveFlagSuffix(string name)
    {
        const string flag = "Flag";
        return name.Length > flag.Length && name.EndsWith(flag, System.StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - flag.Length)
            : name;
    }

    private static string SplitPascalCaseAndAddHyphens(string name)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]))
            {
                if (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1])))
                {
                    _ = sb.Append('-');
                }
            }

            _ = sb.Append(name[i]);
        }

        return sb.ToString();
    }

    private static string GetConverterExpression(MemberParseInfo member)
    {
        var typeName = member.TypeFullName;

        // Handle Nullable<T> types
        if (member.IsNullable && typeName.EndsWith("?"))
        {
            var innerTypeName = typeName.TrimEnd('?');
            if (member.IsEnum)
            {
                return $"s => (s == \"NULL\" ? ({typeName})null : ({typeName})global::System.Enum.Parse(typeof({innerTypeName}), s))";
            }
        }

        // Handle enums
        if (member.IsEnum)
        {
            return $"s => ({typeName})global::System.Enum.Parse(typeof({typeName}), s)";
        }

        // Handle built-in types
        return typeName switch
        {
            "string" or "global::System.String" => "s => s == \"EMPTY\" ? string.Empty : s",
            "string?" => "s => s == \"EMPTY\" ? string.Empty : s",
            "int" or "global::System.Int32" => "s => int.Parse(s)",
            "long" or "global::System.Int64" => "s => long.Parse(s)",
            "short" or "global::System.Int16" => "s => short.Parse(s)",
            "bool" or "global::System.Boolean" => "s => bool.Parse(s)",
            "double" or "global::System.Double" => "s => double.Parse(s)",
            "float" or "global::System.Single" => "s => float.Parse(s)",
            "decimal" or "global::System.Decimal" => "s => decimal.Parse(s)",
            "byte" or "global::System.Byte" => "s => byte.Parse(s)",
            "char" or "global::System.Char" => "s => char.Parse(s)",
            "global::System.Guid" => "s => global::System.Guid.Parse(s)",
            "global::System.DateTime" => "s => global::JasperFx.CommandLine.Internal.Conversion.DateTimeConverter.GetDateTime(s)",
            "global::System.TimeSpan" => "s => global::JasperFx.CommandLine.Internal.Conversion.TimeSpanConverter.GetTimeSpan(s)",
            _ => $"s => ({typeName})new global::JasperFx.CommandLine.Internal.Conversion.Conversions().FindConverter(typeof({typeName}))!(s)",
        };
    }

    private static string GetElementConverterExpression(string elementType, bool isEnum)
    {
        return elementType switch
        {
            "string" or "global::System.String" => "s => s == \"EMPTY\" ? string.Empty : s",
            "int" or "global::System.Int32" => "s => int.Parse(s)",
            "long" or "global::System.Int64" => "s => long.Parse(s)",
            "global::System.Guid" => "s => global::System.Guid.Parse(s)",
            _ => isEnum
                ? $"s => ({elementType})global::System.Enum.Parse(typeof({elementType}), s)"
                : $"s => ({elementType})new global::JasperFx.CommandLine.Internal.Conversion.Conversions().FindConverter(typeof({elementType}))!(s)",
        };
    }

    private static void Execute(SourceProductionContext context, ImmutableArray<InputModelInfo> inputs)
    {
        var uniqueInputs = inputs
            .Where(i => i is not null)
            .Select(i => i!)
            .GroupBy(i => i.InputTypeFullName)
            .Select(g => g.First())
            .OrderBy(i => i.InputTypeFullName)
            .ToList();

        if (uniqueInputs.Count == 0)
        {
            return;
        }

        // Generate per-input parser classes
        foreach (var input in uniqueInputs)
        {
            GenerateParserClass(context, input);
        }

        // Generate the registration module initializer
        GenerateRegistration(context, uniqueInputs);
    }

    private static void GenerateParserClass(SourceProductionContext context, InputModelInfo input)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated />");
        sb.AppendLine("#nullable disable");
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Collections.Generic;");
        sb.AppendLine("using JasperFx.CommandLine.Parsing;");
        sb.AppendLine("using JasperFx.CommandLine.Parsing.Generated;");
        sb.AppendLine();
        sb.AppendLine("namespace JasperFx.Generated;");
        sb.AppendLine();
        sb.AppendLine($"internal sealed class {input.InputTypeName}Parser : IGeneratedInputParser");
        sb.AppendLine("{");
        sb.AppendLine($"    public Type InputType => typeof({input.InputTypeFullName});");
        sb.AppendLine();
        sb.AppendLine("    public List<ITokenHandler> BuildHandlers()");
        sb.AppendLine("    {");
        sb.AppendLine("        return new List<ITokenHandler>");
        sb.AppendLine("        {");

        foreach (var member in input.Members)
        {
            EmitHandler(sb, input, member);
        }

        sb.AppendLine("        };");
        sb.AppendLine("    }");
        sb.AppendLine("}");

        context.AddSource($"{input.InputTypeName}Parser.g.cs", sb.ToString());
    }

    private static void EmitHandler(StringBuilder sb, InputModelInfo input, MemberParseInfo member)
    {
        var setter = $"(({input.InputTypeFullName})obj).{member.Name}";

        var escapedDesc = member.Description.Replace("\\", "\\\\").Replace("\"", "\\\"");

        switch (member.HandlerKind)
        {
            case HandlerKind.BooleanFlag:
                sb.AppendLine($"            new GeneratedBooleanFlag(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                new FlagAliases {{ LongForm = \"{member.LongForm}\", ShortForm = \"{member.ShortForm}\", LongFormOnly = {(member.LongFormOnly ? "true" : "false")} }},");
                sb.AppendLine($"                obj => {setter} = true),");
                break;

            case HandlerKind.Flag:
                var converter = GetConverterExpression(member);
                sb.AppendLine($"            new GeneratedFlag<{member.TypeFullName}>(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                new FlagAliases {{ LongForm = \"{member.LongForm}\", ShortForm = \"{member.ShortForm}\", LongFormOnly = {(member.LongFormOnly ? "true" : "false")} }},");
                sb.AppendLine($"                (obj, val) => {setter} = val,");
                sb.AppendLine($"                {converter},");
                sb.AppendLine($"                isEnum: {(member.IsEnum ? "true" : "false")}),");
                break;

            case HandlerKind.Argument:
                var argConverter = GetConverterExpression(member);
                sb.AppendLine($"            new GeneratedArgument<{member.TypeFullName}>(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                (obj, val) => {setter} = val,");
                sb.AppendLine($"                {argConverter},");
                sb.AppendLine($"                isEnum: {(member.IsEnum ? "true" : "false")},");
                sb.AppendLine($"                isNumeric: {(member.IsNumeric ? "true" : "false")}),");
                break;

            case HandlerKind.EnumerableArgument:
                var elemType = member.ElementTypeFullName ?? "object";
                var elemConverter = GetElementConverterExpression(elemType, member.IsElementEnum);
                var argValueExpr = member.IsArray ? "val.ToArray()" : "val";
                sb.AppendLine($"            new GeneratedEnumerableArgument<{elemType}>(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                (obj, val) => {setter} = {argValueExpr},");
                sb.AppendLine($"                {elemConverter}),");
                break;

            case HandlerKind.EnumerableFlag:
                var flagElemType = member.ElementTypeFullName ?? "object";
                var flagElemConverter = GetElementConverterExpression(flagElemType, member.IsElementEnum);
                var flagValueExpr = member.IsArray ? "val.ToArray()" : "val";
                sb.AppendLine($"            new GeneratedEnumerableFlag<{flagElemType}>(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                new FlagAliases {{ LongForm = \"{member.LongForm}\", ShortForm = \"{member.ShortForm}\", LongFormOnly = {(member.LongFormOnly ? "true" : "false")} }},");
                sb.AppendLine($"                (obj, val) => {setter} = {flagValueExpr},");
                sb.AppendLine($"                {flagElemConverter}),");
                break;

            case HandlerKind.DictionaryFlag:
                sb.AppendLine($"            new GeneratedDictionaryFlag(");
                sb.AppendLine($"                \"{member.Name}\",");
                sb.AppendLine($"                \"{escapedDesc}\",");
                sb.AppendLine($"                new FlagAliases {{ LongForm = \"{member.LongForm}\", ShortForm = \"{member.ShortForm}\", LongFormOnly = {(member.LongFormOnly ? "true" : "false")} }},");
                sb.AppendLine($"                obj => {setter} as System.Collections.Generic.IDictionary<string, string>,");
                sb.AppendLine($"                (obj, val) => {setter} = ({member.TypeFullName})val),");
                break;
        }
    }

    private static void GenerateRegistration(SourceProductionContext context, List<InputModelInfo> inputs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated />");
        sb.AppendLine("#nullable enable");
        sb.AppendLine("using System.Runtime.CompilerServices;");
        sb.AppendLine("using JasperFx.CommandLine.Parsing;");
        sb.AppendLine();
        sb.AppendLine("namespace JasperFx.Generated;");
        sb.AppendLine();
        sb.AppendLine("internal static class GeneratedParsers");
        sb.AppendLine("{");
        sb.AppendLine("    [ModuleInitializer]");
        sb.AppendLine("    internal static void RegisterAll()");
        sb.AppendLine("    {");

        foreach (var input in inputs)
        {
            sb.AppendLine($"        GeneratedParserRegistry.Register(new {input.InputTypeName}Parser());");
        }

        sb.AppendLine("    }");
        sb.AppendLine("}");

        context.AddSource("GeneratedParsers.g.cs", sb.ToString());
    }
}
