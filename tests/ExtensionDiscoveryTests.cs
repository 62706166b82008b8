/*
 * Checks which classes end up in DiscoveredExtensions.ExtensionTypes, and that a library gets that
 * class and GeneratedServiceRegistrations only when the assembly is marked.
 */
using Microsoft.CodeAnalysis;
using Xunit;

namespace JasperFx.SourceGenerator.Tests;

public class ExtensionDiscoveryTests
{
    [Fact]
    public void Exe_lists_its_extension_classes_in_order()
    {
        var assembly = Compiler.Load("""
            using JasperFx;
            public class Zeta : IJasperFxExtension { }
            public class Alpha : Zeta { }
            public abstract class Skipped : IJasperFxExtension { }
            public class Plain : System.Object { }
            public class Generic<T> : IJasperFxExtension { }
            """);

        // Expects the list sorted by name, not in declaration order. Alpha counts through its base
        // Zeta, and the open generic stays in. Abstract Skipped and Plain, which does not
        // implement the interface, are left out.
        Assert.Equal(new[] { "Alpha", "Generic`1", "Zeta" }, Compiler.ExtensionTypes(assembly));
    }

    [Fact]
    public void Library_gets_manifest_and_registrations_only_with_the_assembly_attribute()
    {
        const string types = """
            public class Extension : JasperFx.IJasperFxExtension { }
            [JasperFx.JasperFxService(typeof(Service))] public class Service { }
            """;

        var plain = Compiler.Load(types, OutputKind.DynamicallyLinkedLibrary);
        // With no assembly attribute, a library gets neither generated class.
        Assert.Null(plain.GetType("JasperFx.Generated.DiscoveredExtensions"));
        Assert.Null(plain.GetType("JasperFx.Generated.GeneratedServiceRegistrations"));

        var marked = Compiler.Load("""
            [assembly: Marker<Named>]
            [assembly: JasperFx.JasperFxAssembly(typeof(Given))]
            public class MarkerAttribute<T> : JasperFx.JasperFxAssemblyAttribute { }
            public class Named { }
            public class Given { }

            """ + types, OutputKind.DynamicallyLinkedLibrary);
        // Named comes from the generic attribute's type argument and Given from the constructor
        // argument. Both join Extension, sorted by name. Service yields one registration.
        Assert.Equal(new[] { "Extension", "Given", "Named" }, Compiler.ExtensionTypes(marked));
        Assert.Single(Compiler.Register(marked));
    }
}
