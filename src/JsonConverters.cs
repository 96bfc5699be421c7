/*
 * Turns loosely typed JSON values from the journal files into the model's strings, numbers, flags
 * and dates. The int, long and bool converters read null as 0 or false, and the numeric ones also
 * accept the number written as text. The date converters all parse through TConvert.ToDateTime, so
 * day-first text and ISO text are handled the same way. Text that cannot be parsed becomes
 * DateTime.MinValue rather than an exception. DateTimeMinuteConverter cuts times down to whole
 * minutes and DateOnlyConverter drops the time entirely.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JournalWork
{
    /// <summary>
    /// Строка из любого скалярного значения JSON: число или true/false приходят своим текстом.
    /// </summary>
    public class FlexibleStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// Only a string token is returned as its decoded text; any other token comes back as the
        /// raw JSON of that value, so 12 gives "12" and true gives "true".
        /// </summary>
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
                return reader.GetString();
            // ParseValue reads the whole value, including an object or array, which leaves the
            // reader at the end of the value as the serializer requires.
            using (var doc = JsonDocument.ParseValue(ref reader))
                return doc.RootElement.GetRawText();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }

    /// <summary>null в JSON читается как 0; число может прийти и строкой.</summary>
    public class NullToDefaultIntConverter : JsonConverter<int>
    {
        public override bool HandleNull => true;

        /// <summary>
        /// HandleNull is true, so null reaches this method. A non-numeric string throws
        /// FormatException, and a number outside the int range, or a fractional one such as 2.5,
        /// throws as well.
        /// </summary>
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return 0;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -3 "
            // reads as -3.
            if (reader.TokenType == JsonTokenType.String)
                return int.Parse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return reader.GetInt32();
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    /// <summary>null в JSON читается как 0; число может прийти и строкой.</summary>
    public class NullToDefaultLongConverter : JsonConverter<long>
    {
        public override bool HandleNull => true;

        /// <summary>
        /// Same rules as the int converter, but with the long range.
        /// </summary>
        public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return 0;
            if (reader.TokenType == JsonTokenType.String)
                return long.Parse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return reader.GetInt64();
        }

        public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    /// <summary>null в JSON читается как false.</summary>
    public class NullToDefaultBoolConverter : JsonConverter<bool>
    {
        public override bool HandleNull => true;

        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A null token short-circuits to false, and a true or false token is read as itself. A
            // string or number token makes GetBoolean throw.
            return reader.TokenType != JsonTokenType.Null && reader.GetBoolean();
        }

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }
    }

    /// <summary>
    /// Дата и время с точностью до минуты — и для свойств DateTime, и для строковых
    /// (строка хранится как «yyyy-MM-dd HH:mm»).
    /// </summary>
    public class DateTimeMinuteConverter : JsonConverterFactory
    {
        /// <summary>
        /// One attribute type serves both DateTime and string properties; the serializer picks the
        /// inner converter through CreateConverter.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert == typeof(DateTime) || typeToConvert == typeof(string);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return typeToConvert == typeof(string) ? new AsString() : (JsonConverter)new AsDateTime();
        }

        /// <summary>
        /// Drops seconds and fractions, so 10:47:59.9 becomes 10:47:00. The constructor also resets
        /// Kind to Unspecified.
        /// </summary>
        private static DateTime ToMinute(DateTime d)
        {
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
        }

        private class AsDateTime : JsonConverter<DateTime>
        {
            public override bool HandleNull => true;

            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // HandleNull is true here, so null, a number or any other non-string token gives
                // MinValue, the same as unparsable text.
                return reader.TokenType == JsonTokenType.String
                    ? ToMinute(TConvert.ToDateTime(reader.GetString()))
                    : DateTime.MinValue;
            }

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            }
        }

        private class AsString : JsonConverter<string>
        {
            /// <summary>
            /// HandleNull is not overridden, so a JSON null should not reach this method. A number
            /// token would make GetString throw.
            /// </summary>
            public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                string s = reader.GetString();
                DateTime d = TConvert.ToDateTime(s);
                // Text that does not parse is kept as it was. Parsed text is rewritten to the
                // minute, so a value at 09:05:30 comes back as "… 09:05".
                return d == DateTime.MinValue ? s : ToMinute(d).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }

            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value);
            }
        }
    }

    /// <summary>Дата без времени.</summary>
    public class DateOnlyConverter : JsonConverter<DateTime>
    {
        public override bool HandleNull => true;

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Taking .Date of MinValue leaves MinValue, so an empty or unparsable date stays
            // recognisable as missing.
            return reader.TokenType == JsonTokenType.String
                ? TConvert.ToDateTime(reader.GetString()).Date
                : DateTime.MinValue;
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }

    public static class TConvert
    {
        /// <summary>
        /// Day-first patterns only. They are matched exactly, so "03.04" is always day 3 of month
        /// 4.
        /// </summary>
        private static readonly string[] RuFormats = { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss" };

        /// <summary>
        /// Текст даты («dd.MM.yyyy» или ISO 8601) в DateTime; время берётся как записано, без
        /// пересчёта часового пояса. Пустой или неразборчивый текст даёт DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return DateTime.MinValue;
            s = s.Trim();
            // The exact day-first match runs before the general parse, so dotted dates are not
            // left to the invariant parser's month-first reading.
            if (DateTime.TryParseExact(s, RuFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d;
            // dto.DateTime keeps the clock time as written and ignores any offset. Text with no
            // offset also keeps its clock time.
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dto))
                return dto.DateTime;
            return DateTime.MinValue;
        }
    }
}
