// Stand-in for the runtime library that the generated code compiles against: only the members it names.
using Microsoft.Extensions.DependencyInjection;

namespace JasperFx;

/// <summary>
/// Marks a class that the ExtensionDiscoveryGenerator lists in DiscoveredExtensions.
/// </summary>
public interface IJasperFxExtension
{
}

/// <summary>
/// Marks an assembly for discovery and registration; the type it names, or a derived generic
/// attribute's type argument, joins the discovered extension types.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public class JasperFxAssemblyAttribute : Attribute
{
    public JasperFxAssemblyAttribute()
    {
    }

    public JasperFxAssemblyAttribute(Type extensionType)
    {
    }
}

/// <summary>
/// Registers the marked class as the service type with the lifetime given.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class JasperFxServiceAttribute : Attribute
{
    public JasperFxServiceAttribute(Type serviceType, ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
    }
}
