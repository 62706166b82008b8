using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JasperFx.SourceGenerator;

/// <summary>
/// Discovers JasperFx extension types at compile time instead of scanning assemblies at
/// runtime. It scans the compilation's syntax trees for classes that implement
/// <c>JasperFx.IJasperFxExtension</c>, plus any type arguments named by a
/// <c>JasperFxAssemblyAttribute</c> (or a derived attribute) applied to the assembly, and
/// emits a <c>DiscoveredExtensions</c> source file that lists each discovered type.
/// </summary>
[Generator]
public sealed class ExtensionDiscoveryGenerator : IIncrementalGenerator
{
    private const string MarkerInterface = "JasperFx.IJasperFxExtension";
    private const string AssemblyAttribute = "JasperFx.JasperFxAssemblyAttribute";

    private readonly struct CompilationInfo
    {
        public CompilationInfo(bool isEligible, ImmutableArray<string> declaredTypes)
        {
            IsEligible = isEligible;
            DeclaredTypes = declaredTypes;
        }

        public bool IsEligible { get; }

        public ImmutableArray<string> DeclaredTypes { get; }
    }

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var markerTypes = context.SyntaxProvider
            .CreateSyntaxProvider(
                static (node, _) => node is ClassDeclarationSyntax
                {
                    Modifiers: var modifiers
                } classDeclaration && !modifiers.Any(SyntaxKind.AbstractKeyword) &&
                  !modifiers.Any(SyntaxKind.StaticKeyword) &&
                  classDeclaration.BaseList is not null,
                static (ctx, ct) => AnalyzeClass(ctx, ct))
            .Where(static name => name is not null)
            .Collect();

        var compilationInfo = context.CompilationProvider.Select(
            static (c, ct) => AnalyzeCompilation(c, ct));

        var combined = markerTypes.Combine(compilationInfo);

        context.RegisterSourceOutput(combined, static (spc, pair) =>
        {
            var (types, info) = pair;
            Execute(spc, types, info);
        });
    }

    private static string? AnalyzeClass(GeneratorSyntaxContext ctx, CancellationToken ct)
    {
        var classDeclaration = (ClassDeclarationSyntax)ctx.Node;
        if (ctx.SemanticModel.GetDeclaredSymbol(classDeclaration, ct) is not INamedTypeSymbol symbol)
        {
            return null;
        }

        if (symbol.IsAbstract || symbol.IsStatic)
        {
            return null;
        }

        if (!symbol.AllInterfaces.Any(i => i.ToDisplayString() == MarkerInterface))
        {
            return null;
        }

        return (symbol.IsGenericType ? symbol.ConstructUnboundGenericType() : symbol).ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    }

    private static CompilationInfo AnalyzeCompilation(Compilation compilation, CancellationToken ct)
    {
        var additionalTypes = new List<string>();
        var hasAssemblyAttribute = false;

        foreach (var attribute in compilation.Assembly.GetAttributes())
        {
            if (attribute.AttributeClass is { } attributeClass &&
                DerivesFromAssemblyAttribute(attributeClass))
            {
                hasAssemblyAttribute = true;
                foreach (var typeArg in attributeClass.TypeArguments.OfType<INamedTypeSymbol>())
                {
                    additionalTypes.Add(typeArg.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat));
                }

                foreach (var ctorArg in attribute.ConstructorArguments)
                {
                    if (ctorArg.Kind == TypedConstantKind.Type &&
                        ctorArg.Value is INamedTypeSymbol ctorTypeArg)
                    {
                        additionalTypes.Add(ctorTypeArg.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat));
                    }
                }
            }
        }

        var isEligible = hasAssemblyAttribute || compilation.Options.OutputKind is
            OutputKind.ConsoleApplication or OutputKind.WindowsApplication;

        return new CompilationInfo(isEligible, additionalTypes.ToImmutableArray());
    }

    private static bool DerivesFromAssemblyAttribute(INamedTypeSymbol attributeClass)
    {
        for (var current = attributeClass; current is not null; current = current.BaseType)
        {
            if (current.OriginalDefinition.ToDisplayString() == AssemblyAttribute ||
                current.ToDisplayString() == AssemblyAttribute)
            {
                return true;
            }
        }

        return false;
    }

    private static void Execute(
        SourceProductionContext context,
        ImmutableArray<string?> markerTypes,
        CompilationInfo compilationInfo)
    {
        if (!compilationInfo.IsEligible)
        {
            return;
        }

        var declaredTypes = markerTypes
            .Where(static x => x is not null)
            .Select(static x => x!)
            .Concat(compilationInfo.DeclaredTypes)
            .Distinct()
            .OrderBy(static x => x, System.StringComparer.Ordinal)
            .ToList();

        if (declaredTypes.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated />");
        sb.AppendLine("#nullable enable");
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Collections.Generic;");
        sb.AppendLine();
        sb.AppendLine("namespace JasperFx.Generated;");
        sb.AppendLine();
        sb.AppendLine("/// <summary>");
        sb.AppendLine("/// Source-generated manifest of JasperFx extension/option types discovered at compile time.");
        sb.AppendLine("/// Consumed by framework extension loaders to bypass runtime assembly scanning.");
        sb.AppendLine("/// </summary>");
        sb.AppendLine("internal static class DiscoveredExtensions");
        sb.AppendLine("{");
        sb.AppendLine("    public static IReadOnlyList<Type> ExtensionTypes { get; } = new Type[]");
        sb.AppendLine("    {");
        foreach (var typeName in declaredTypes)
        {
            sb.AppendLine($"        typeof({typeName}),");
        }
        sb.AppendLine("    };");
        sb.AppendLine("}");

        context.AddSource("DiscoveredExtensions.g.cs", sb.ToString());
    }
}
