/*
 * Compiles classes marked with JasperFxService, runs the generated Register into a
 * ServiceCollection and checks the descriptors. The lifetime given in the attribute is kept, and
 * an open generic service type is closed against what the class implements or derives from.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JasperFx.SourceGenerator.Tests;

public class ServiceRegistrationTests
{
    [Fact]
    public void Register_adds_the_service_with_its_lifetime()
    {
        var services = Compiler.Register(Compiler.Load("""
            using JasperFx;
            using Microsoft.Extensions.DependencyInjection;
            public interface IClock { }
            [JasperFxService(typeof(IClock), ServiceLifetime.Scoped)]
            public class Clock : IClock { }
            """));

        // One attribute on one class yields exactly one descriptor.
        var descriptor = Assert.Single(services);
        Assert.Equal(ServiceLifetime.Scoped, descriptor.Lifetime);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        using var other = provider.CreateScope();
        // With Scoped, one scope returns the same Clock on each request, while a second scope gets
        // its own instance.
        var clock = scope.ServiceProvider.GetRequiredService(descriptor.ServiceType);
        Assert.Equal("Clock", clock.GetType().Name);
        Assert.Same(clock, scope.ServiceProvider.GetRequiredService(descriptor.ServiceType));
        Assert.NotSame(clock, other.ServiceProvider.GetRequiredService(descriptor.ServiceType));
    }

    [Fact]
    public void Open_generic_service_types_close_on_what_the_class_implements()
    {
        var services = Compiler.Register(Compiler.Load("""
            using JasperFx;
            using Microsoft.Extensions.DependencyInjection;
            public interface IRepository<T> { }
            public abstract class Handler<T> { }
            [JasperFxService(typeof(IRepository<>))]
            [JasperFxService(typeof(IRepository<int>))]
            [JasperFxService(typeof(Handler<>), ServiceLifetime.Transient)]
            public class OrderRepository : Handler<string>, IRepository<int> { }
            [JasperFxService(typeof(IRepository<>))]
            public class Unrelated { }
            [JasperFxService(typeof(IRepository<>))]
            public class Repository<T> : IRepository<T> { }
            """));

        // OrderRepository gets one IRepository<int> descriptor, although both the open and the
        // closed attribute name it. Handler<> closes on the base Handler<string> and keeps
        // Transient. Unrelated implements no IRepository and gets nothing. Repository<T> stays an
        // open generic registration.
        Assert.Equal(
            new[] { "Handler`1[System.String] OrderRepository Transient", "IRepository`1[T] Repository`1[T] Singleton", "IRepository`1[System.Int32] OrderRepository Singleton" },
            services.Select(d => $"{d.ServiceType} {d.ImplementationType} {d.Lifetime}"));
    }
}
