// Stand-in for the runtime library that the generated code compiles against: only the members it names.
using System.ComponentModel;
using System.Globalization;

namespace JasperFx.CommandLine.Internal.Conversion;

public static class DateTimeConverter
{
    public static DateTime GetDateTime(string value)
    {
        return DateTime.Parse(value, CultureInfo.InvariantCulture);
    }
}

public static class TimeSpanConverter
{
    public static TimeSpan GetTimeSpan(string value)
    {
        return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Finds a string converter for the types that the generated parsers don't convert themselves.
/// </summary>
public sealed class Conversions
{
    public Func<string, object?>? FindConverter(Type type)
    {
        var converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)))
        {
            return null;
        }

        return value => converter.ConvertFromInvariantString(value);
    }
}
