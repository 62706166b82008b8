/*
 * Compiles a test source with the three JasperFx generators added, emits it to memory and loads it
 * into the test process. ExtensionTypes and Register then read the generated classes in that
 * assembly by reflection. Load therefore comes first, and the other two methods take its result.
 */
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JasperFx.SourceGenerator.Tests;

/// <summary>
/// Runs the three generators over a source text as the compiler does, and loads what comes out.
/// </summary>
internal static class Compiler
{
    /// <summary>
    /// Takes every trusted platform assembly of the running host plus the assembly that defines
    /// IJasperFxExtension, so test sources can name JasperFx types. Distinct drops a path that
    /// appears twice.
    /// </summary>
    private static readonly MetadataReference[] References =
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
        .Append(typeof(IJasperFxExtension).Assembly.Location)
        .Distinct()
        .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
        .ToArray();

    public static Assembly Load(string source, OutputKind kind = OutputKind.ConsoleApplication)
    {
        var parseOptions = new CSharpParseOptions(LanguageVersion.Latest);
        var trees = new List<SyntaxTree> { CSharpSyntaxTree.ParseText(source, parseOptions) };
        if (kind == OutputKind.ConsoleApplication)
        {
            // A console application needs an entry point, and this extra top-level statement
            // supplies one, so test sources declare only types.
            trees.Add(CSharpSyntaxTree.ParseText("return;", parseOptions));
        }

        // A fresh GUID in each assembly name keeps the many assemblies loaded into one process
        // distinct.
        var compilation = CSharpCompilation.Create("Project" + Guid.NewGuid().ToString("N"), trees, References, new CSharpCompilationOptions(kind));
        CSharpGeneratorDriver
            .Create(new ExtensionDiscoveryGenerator(), new InputParserGenerator(), new ServiceRegistrationGenerator())
            .WithUpdatedParseOptions(parseOptions)
            .RunGeneratorsAndUpdateCompilation(compilation, out var output, out _);

        using var stream = new MemoryStream();
        var result = output.Emit(stream);
        // Only errors fail the test; warnings do not stop the load.
        Assert.Empty(result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error));
        return Assembly.Load(stream.ToArray());
    }

    public static IEnumerable<string> ExtensionTypes(Assembly assembly)
    {
        // Yields simple names, so an open generic class appears with its arity, as in "Generic`1".
        var types = (IReadOnlyList<Type>)assembly.GetType("JasperFx.Generated.DiscoveredExtensions")!.GetProperty("ExtensionTypes")!.GetValue(null)!;
        return types.Select(t => t.Name);
    }

    public static ServiceCollection Register(Assembly assembly)
    {
        var services = new ServiceCollection();
        assembly.GetType("JasperFx.Generated.GeneratedServiceRegistrations")!.GetMethod("Register")!.Invoke(null, new object[] { services });
        return services;
    }
}
