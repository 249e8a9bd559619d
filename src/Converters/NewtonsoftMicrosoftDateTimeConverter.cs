using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace DaltaNia.Converters;

/// <summary>
/// Reads and writes the service's Microsoft JSON dates, "/Date(1700000000000)/" with an optional
/// offset such as "/Date(1700000000000+0100)/". Without an offset the date is UTC; with one it is
/// given in local time. Null stays null.
/// </summary>
public class NewtonsoftMicrosoftDateTimeConverter : JsonConverter
{
    private static readonly Regex MicrosoftDate = new(@"^/Date\((-?\d+)([+-]\d{4})?\)/$");

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // The reader may already have turned the text into a date
        if (reader.TokenType == JsonToken.Date)
            return (DateTime)reader.Value;

        var text = reader.Value?.ToString();
        if (string.IsNullOrEmpty(text))
        {
            if (objectType == typeof(DateTime?))
                return null;
            throw new JsonSerializationException("Data mancante");
        }

        var match = MicrosoftDate.Match(text);
        if (!match.Success)
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        var date = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(match.Groups[1].Value)).UtcDateTime;
        return match.Groups[2].Success ? date.ToLocalTime() : date;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value is not DateTime date)
        {
            writer.WriteNull();
            return;
        }

        var milliseconds = new DateTimeOffset(date.ToUniversalTime()).ToUnixTimeMilliseconds();
        writer.WriteValue($"/Date({milliseconds})/");
    }
}
