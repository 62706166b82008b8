/*
 * Prints what the JasperFx source generators produced for this program: the discovered extension
 * types, the service registrations, and the token handlers of the parser for GreetInput. Each step
 * reads a class from JasperFx.Generated or the parser registry.
 */
using JasperFx;
using JasperFx.CommandLine;
using JasperFx.CommandLine.Parsing;
using JasperFx.CommandLine.Parsing.Generated;
using JasperFx.Generated;
using Microsoft.Extensions.DependencyInjection;

Console.WriteLine("Discovered extensions:");
foreach (var type in DiscoveredExtensions.ExtensionTypes)
{
    Console.WriteLine($"  {type.FullName}");
}

Console.WriteLine("Service registrations:");
var services = new ServiceCollection();
GeneratedServiceRegistrations.Register(services);
foreach (var descriptor in services)
{
    // ImplementationType is null for descriptors built from a factory or an instance, so the name
    // prints empty for those.
    Console.WriteLine($"  {descriptor.ServiceType.Name} -> {descriptor.ImplementationType?.Name} ({descriptor.Lifetime})");
}

using var provider = services.BuildServiceProvider();
// Greeter's JasperFxService attribute registers it as IGreeter with the default Singleton
// lifetime, so this prints "Hello, world!".
Console.WriteLine($"  IGreeter says: {provider.GetRequiredService<IGreeter>().Greet("world")}");

Console.WriteLine($"Parser handlers for {nameof(GreetInput)}:");
// Find returns null for an input type with no registered parser. The module initializer that fills
// the registry runs before this top-level code.
foreach (var handler in GeneratedParserRegistry.Find(typeof(GreetInput))!.BuildHandlers())
{
    var type = handler.GetType();
    var name = type.GetProperty("Name")!.GetValue(handler);
    // Positional argument handlers have no Aliases property, so aliases stays null and both forms
    // print blank.
    var aliases = type.GetProperty("Aliases")?.GetValue(handler) as FlagAliases;
    // Split drops the generic arity suffix, so "GeneratedFlag`1" prints as "GeneratedFlag".
    Console.WriteLine($"  {type.Name.Split('`')[0]} {name} {aliases?.LongForm} {aliases?.ShortForm}");
}

public class ConsoleExtension : IJasperFxExtension
{
}

public interface IGreeter
{
    string Greet(string name);
}

[JasperFxService(typeof(IGreeter))]
public class Greeter : IGreeter
{
    public string Greet(string name)
    {
        return $"Hello, {name}!";
    }
}

public class GreetInput
{
    public string Name { get; set; } = "";

    public int TimesFlag { get; set; } = 1;

    public bool LoudFlag { get; set; }
}

/// <summary>
/// Deriving from JasperFxCommand&lt;GreetInput&gt; is what gets GreetInput a generated parser.
/// </summary>
public class GreetCommand : JasperFxCommand<GreetInput>
{
}
