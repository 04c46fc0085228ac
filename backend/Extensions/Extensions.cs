using Newtonsoft.Json;

namespace PublisherBackend.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>Midnight of the first day of the value's month, of the same kind.</summary>
        public static DateTime FirstDayOfMonth(this DateTime value) => new(value.Year, value.Month, 1, 0, 0, 0, value.Kind);
    }
}

namespace PublisherBackend.Extensions.JsonReader
{
    /// <summary>Reads JSON with every property name lower-cased.</summary>
    public sealed class LowerCasePropertyNameJsonReader(TextReader reader) : JsonTextReader(reader)
    {
        public override object? Value =>
            TokenType == JsonToken.PropertyName ? ((string)base.Value!).ToLowerInvariant() : base.Value;
    }
}
