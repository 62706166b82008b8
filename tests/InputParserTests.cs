/*
 * Compiles input types together with commands over them and fetches the handlers their registered
 * parser builds. It checks each handler's kind, name, description and flag forms. It then drives
 * the handlers' converters, setters and getters against a real input instance.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using JasperFx.CommandLine.Parsing;
using JasperFx.CommandLine.Parsing.Generated;
using Xunit;

namespace JasperFx.SourceGenerator.Tests;

public class InputParserTests
{
    private static List<ITokenHandler> Handlers(Assembly assembly, string inputType)
    {
        // The registry is filled by the loaded assembly's module initializer, so it is run here
        // before lookup. The registry is static and keyed by Type, so each compiled assembly adds
        // its own entries.
        RuntimeHelpers.RunModuleConstructor(assembly.ManifestModule.ModuleHandle);
        return GeneratedParserRegistry.Find(assembly.GetType(inputType)!)!.BuildHandlers();
    }

    private static object? Call(ITokenHandler handler, string property, params object?[] arguments)
    {
        // Handlers are generic, with differing delegate types, so the delegate is read by name and
        // called with DynamicInvoke, which rejects arguments of the wrong type.
        return ((Delegate)handler.GetType().GetProperty(property)!.GetValue(handler)!).DynamicInvoke(arguments);
    }

    [Fact]
    public void Registered_parser_fills_an_input_from_strings()
    {
        var assembly = Compiler.Load("""
            public class GreetInput
            {
                public string Name { get; set; }
                public int TimesFlag { get; set; }
                public bool LoudFlag { get; set; }
            }
            public class GreetCommand : JasperFx.CommandLine.JasperFxCommand<GreetInput> { }
            """);
        var handlers = Handlers(assembly, "GreetInput");
        // dynamic lets the setters and later property reads work on a type known only at run time.
        dynamic input = Activator.CreateInstance(assembly.GetType("GreetInput")!)!;

        // Handlers follow declaration order. Name, without the Flag suffix, is a positional
        // argument. TimesFlag is an int flag and LoudFlag a valueless boolean flag.
        var name = Assert.IsType<GeneratedArgument<string>>(handlers[0]);
        name.Setter(input, name.Converter("Ada"));
        var times = Assert.IsType<GeneratedFlag<int>>(handlers[1]);
        times.Setter(input, times.Converter("3"));
        Assert.IsType<GeneratedBooleanFlag>(handlers[2]).Setter(input);

        Assert.Equal(3, handlers.Count);
        Assert.Equal(("Ada", 3, true), ((string)input.Name, (int)input.TimesFlag, (bool)input.LoudFlag));
    }

    [Fact]
    public void Members_get_their_handler_kind_and_forms()
    {
        var assembly = Compiler.Load("""
            using System.Collections.Generic;
            using JasperFx.CommandLine;
            public enum Level { Low, High }
            public class BaseInput { public string InheritedFlag { get; set; } }
            public class Options : BaseInput
            {
                public List<string> Files { get; set; }
                [FlagAlias("out", 'o')] public string OutputPath { get; set; }
                [FlagAlias(LongAlias = "lvl", OneLetterAlias = 'L', LongAliasOnly = true)] public Level? LevelFlag { get; set; }
                [Description("Port to use")] public int HTTPPortFlag;
                public int[] IdsFlag { get; set; }
                public System.Uri SiteFlag { get; set; }
                public Dictionary<string, string> PropsFlag { get; set; }
                [IgnoreOnCommandLine] public string Hidden { get; set; }
                public string Fixed { get; } = "";
                public readonly string Constant = "";
                public static string Shared { get; set; }
                public string Locked { get; private set; }
                public string Once { get; init; }
            }
            public class RunCommand : JasperFxAsyncCommand<Options> { }
            public class Outer
            {
                private class Secret { public string Name { get; set; } }
                private class SecretCommand : JasperFxCommand<Secret> { }
            }
            namespace Other
            {
                public class Options { public string Name { get; set; } }
                public class OtherCommand : JasperFxCommand<Options> { }
            }
            """);
        var handlers = Handlers(assembly, "Options");

        // Each line holds kind, Name and Description, then for flags the long form, short form and
        // LongFormOnly. HTTPPortFlag loses its Flag suffix and becomes "--http-port" and "-h", and
        // its Description attribute replaces the default member name. The inherited member comes
        // last. The ignored member gets no handler, and neither do the getter-only, readonly,
        // static, private-set and init-only ones. IdsFlag and InheritedFlag both keep "-i".
        Assert.Equal(
            new[]
            {
                "GeneratedEnumerableArgument`1 Files Files",
                "GeneratedFlag`1 OutputPath OutputPath --out -o False",
                "GeneratedFlag`1 LevelFlag LevelFlag --lvl -L True",
                "GeneratedFlag`1 HTTPPortFlag Port to use --http-port -h False",
                "GeneratedEnumerableFlag`1 IdsFlag IdsFlag --ids -i False",
                "GeneratedFlag`1 SiteFlag SiteFlag --site -s False",
                "GeneratedDictionaryFlag PropsFlag PropsFlag --props -p False",
                "GeneratedFlag`1 InheritedFlag InheritedFlag --inherited -i False",
            },
            handlers.Select(h =>
            {
                var type = h.GetType();
                var aliases = type.GetProperty("Aliases")?.GetValue(h) as FlagAliases;
                var forms = aliases is null ? "" : $" {aliases.LongForm} {aliases.ShortForm} {aliases.LongFormOnly}";
                return $"{type.Name} {type.GetProperty("Name")!.GetValue(h)} {type.GetProperty("Description")!.GetValue(h)}{forms}";
            }));
        // A command over a private nested input type gets no parser class.
        Assert.Null(assembly.GetType("JasperFx.Generated.Outer_SecretParser"));
        // Other.Options has the same simple name but its own parser with one handler, since lookup
        // is by Type.
        Assert.Single(Handlers(assembly, "Other.Options"));

        dynamic input = Activator.CreateInstance(assembly.GetType("Options")!)!;
        // The nullable enum converter parses a member name and turns "NULL" into null.
        Assert.Equal("High", Call(handlers[2], "Converter", "High")!.ToString());
        Assert.Null(Call(handlers[2], "Converter", "NULL"));
        // The setter takes a List<int> even though IdsFlag is an int array, and the member ends up
        // holding the same numbers.
        Call(handlers[4], "Setter", input, new List<int> { 1, 2 });
        Assert.Equal(new[] { 1, 2 }, (int[])input.IdsFlag);
        // Uri gets a single-value flag whose converter builds the Uri from the string.
        Assert.Equal(new Uri("http://localhost/"), Call(handlers[5], "Converter", "http://localhost/"));
        Call(handlers[6], "Setter", input, new Dictionary<string, string> { ["a"] = "b" });
        // The dictionary flag's getter and setter both go through PropsFlag, so a pair set is read
        // back.
        Assert.Equal("b", ((IDictionary<string, string>)Call(handlers[6], "Getter", input)!)["a"]);
    }
}
