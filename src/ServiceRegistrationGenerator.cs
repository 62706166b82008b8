using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace JasperFx.SourceGenerator;

[Generator]
public sealed class ServiceRegistrationGenerator : IIncrementalGenerator
{
    private const string ServiceAttribute = "JasperFx.JasperFxServiceAttribute";
    private const string AssemblyAttribute = "JasperFx.JasperFxAssemblyAttribute";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var classes = context.SyntaxProvider.CreateSyntaxProvider(
                static (node, _) => node is ClassDeclarationSyntax c && !c.Modifiers.Any(SyntaxKind.AbstractKeyword) && !c.Modifiers.Any(SyntaxKind.StaticKeyword) &&
                                    c.AttributeLists.Count > 0,
                static (ctx, ct) => AnalyzeClass(ctx, ct))
            .Where(static r => r != null)
            .Collect();

        var eligibleAssemblies = context.CompilationProvider.Select(static (c, _) => IsEligible(c));

        var combined = classes.Combine(eligibleAssemblies);

        context.RegisterSourceOutput(combined, static (spc, pair) =>
        {
            Execute(spc, pair.Item1, pair.Item2);
        });
    }

    private sealed class RegistrationData
    {
        public RegistrationData(ImmutableArray<RegistrationLine> lines)
        {
            Lines = lines;
        }

        public ImmutableArray<RegistrationLine> Lines { get; }
    }

    private readonly struct RegistrationLine
    {
        public RegistrationLine(string serviceType, string implementationType, string lifetime)
        {
            ServiceType = serviceType;
            ImplementationType = implementationType;
            Lifetime = lifetime;
        }

        public string ServiceType { get; }
        public string ImplementationType { get; }
        public string Lifetime { get; }
    }

    private static RegistrationData? AnalyzeClass(GeneratorSyntaxContext ctx, CancellationToken ct)
    {
        var classSyntax = (ClassDeclarationSyntax)ctx.Node;
        var symbol = ctx.SemanticModel.GetDeclaredSymbol(classSyntax, ct) as INamedTypeSymbol;
        if (symbol == null)
        {
            return null;
        }

        if (symbol.IsAbstract || symbol.IsStatic)
        {
            return null;
        }

        var implementationType = (symbol.IsGenericType ? symbol.ConstructUnboundGenericType() : symbol).ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

        var lines = new List<RegistrationLine>();
        foreach (var attr in symbol.GetAttributes())
        {
            if (attr.AttributeClass?.ToDisplayString() != ServiceAttribute)
            {
                continue;
            }

            if (attr.ConstructorArguments.Length == 0)
            {
                continue;
            }

            if (attr.ConstructorArguments[0].Kind != TypedConstantKind.Type)
            {
                continue;
            }

            if (attr.ConstructorArguments[0].Value is not INamedTypeSymbol serviceType)
            {
                continue;
            }

            var serviceTypeFqn = ResolveServiceType(serviceType, symbol);
            if (serviceTypeFqn == null)
            {
                continue;
            }

            var lifetime = "Singleton";
            if (attr.ConstructorArguments.Length > 1 && attr.ConstructorArguments[1].Value is int lifetimeValue)
            {
                lifetime = LifetimeName(lifetimeValue);
            }

            lines.Add(new RegistrationLine(serviceTypeFqn, implementationType, lifetime));
        }

        return lines.Count == 0 ? null : new RegistrationData(lines.ToImmutableArray());
    }

    private static string? ResolveServiceType(INamedTypeSymbol serviceType, INamedTypeSymbol impl)
    {
        // An open generic service type is resolved to the implementation's
        // matching interface or base type.
        if (!serviceType.IsUnboundGenericType &&
            !(serviceType.IsGenericType && serviceType.TypeArguments.All(t => t.TypeKind == TypeKind.TypeParameter)))
        {
            return serviceType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        }

        var openDefinition = serviceType.OriginalDefinition;

        var match = impl.AllInterfaces.FirstOrDefault(i =>
            SymbolEqualityComparer.Default.Equals(i.OriginalDefinition, openDefinition));

        if (match == null)
        {
            for (var baseType = impl.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (SymbolEqualityComparer.Default.Equals(baseType.OriginalDefinition, openDefinition))
                {
                    match = baseType;
                    break;
                }
            }
        }

        if (match == null)
        {
            return null;
        }

        return (impl.IsGenericType ? match.ConstructUnboundGenericType() : match).ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    }

    private static string LifetimeName(int value)
    {
        return value switch
        {
            1 => "Scoped",
            2 => "Transient",
            _ => "Singleton"
        };
    }

    private static bool IsEligible(Compilation compilation)
    {
        var hasAssemblyAttribute = compilation.Assembly.GetAttributes()
            .Any(a => a.AttributeClass != null && DerivesFromAssemblyAttribute(a.AttributeClass));

        var isConsoleApp = compilation.Options.OutputKind is OutputKind.ConsoleApplication or OutputKind.WindowsApplication;

        return hasAssemblyAttribute || isConsoleApp;
    }

    private static bool DerivesFromAssemblyAttribute(INamedTypeSymbol attributeClass)
    {
        for (var current = attributeClass; current != null; current = current.BaseType)
        {
            if (current.OriginalDefinition.ToDisplayString() == AssemblyAttribute ||
                current.ToDisplayString() == AssemblyAttribute)
            {
                return true;
            }
        }

        return false;
    }

    private static void Execute(SourceProductionContext context, ImmutableArray<RegistrationData?> data, bool isEligible)
    {
        if (!isEligible)
        {
            return;
        }

        var seen = new HashSet<string>();
        var lines = new List<RegistrationLine>();

        foreach (var r in data)
        {
            if (r == null)
            {
                continue;
            }

            foreach (var line in r.Lines)
            {
                var key = line.ServiceType + "|" + line.ImplementationType + "|" + line.Lifetime;
                if (seen.Add(key))
                {
                    lines.Add(line);
                }
            }
        }

        if (lines.Count == 0)
        {
            return;
        }

        lines = lines.OrderBy(l => l.ServiceType, StringComparer.Ordinal)
            .ThenBy(l => l.ImplementationType, StringComparer.Ordinal)
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated />");
        sb.AppendLine("#nullable enable");
        sb.AppendLine();
        sb.AppendLine("namespace JasperFx.Generated;");
        sb.AppendLine();
        sb.AppendLine("/// <summary>");
        sb.AppendLine("/// Source-generated dependency injection registrations for [JasperFxService]-annotated types.");
        sb.AppendLine("/// Invoked by JasperFx.GeneratedExtensionManifest to apply registrations without reflection.");
        sb.AppendLine("/// </summary>");
        sb.AppendLine("internal static class GeneratedServiceRegistrations");
        sb.AppendLine("{");
        sb.AppendLine("    public static void Register(global::Microsoft.Extensions.DependencyInjection.IServiceCollection services)");
        sb.AppendLine("    {");
        foreach (var line in lines)
        {
            sb.AppendLine($"        services.Add(new global::Microsoft.Extensions.DependencyInjection.ServiceDescriptor(typeof({line.ServiceType}), typeof({line.ImplementationType}), global::Microsoft.Extensions.DependencyInjection.ServiceLifetime.{line.Lifetime}));");
        }

        sb.AppendLine("    }");
        sb.AppendLine("}");

        context.AddSource("GeneratedServiceRegistrations.g.cs", sb.ToString());
    }
}
