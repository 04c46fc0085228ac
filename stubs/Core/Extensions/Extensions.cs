// Replacement of the maker's Core.Extensions (not available here): small helpers used across the backend.
namespace Core.Extensions;

public static class EnumerableExtensions
{
    /// <summary>True for null or no elements.</summary>
    public static bool Empty<T>(this IEnumerable<T>? source) => source is null || !source.Any();

    /// <summary>False for null or no elements.</summary>
    public static bool NotEmpty<T>(this IEnumerable<T>? source) => !source.Empty();
}

public static class ObjectExtensions
{
    /// <exception cref="ArgumentNullException"/>
    public static void NotNull<T>(this T? value, string parameterName) => Check.NotNull(value, parameterName);
}

public static class Check
{
    /// <exception cref="ArgumentNullException"/>
    public static void NotNull(object? value, string parameterName)
    {
        if (value is null) throw new ArgumentNullException(parameterName);
    }
}

public static class PriceExtensions
{
    /// <summary>Prices are stored in minor units (kopecks, cents): 12345 becomes 123.45.</summary>
    public static decimal ToNormalPrice(this long value) => value / 100m;

    public static decimal? ToNormalPrice(this long? value) => value?.ToNormalPrice();
}

public static class DateTimeExtensions
{
    private static readonly TimeZoneInfo Moscow = TimeZoneInfo.FindSystemTimeZoneById("Europe/Moscow");

    /// <summary>Converts a UTC time (as stored) to Moscow time.</summary>
    public static DateTime ToMoscowTimeZone(this DateTime value) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc), Moscow);
}

public static class Defaults
{
    public const string Default24HourDateTimeFormat = "dd.MM.yyyy HH:mm:ss";
}
