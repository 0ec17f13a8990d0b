/*
 * Converts DateTime values into UTC DateTimeOffset timestamps and trims offsets to whole seconds.
 * The nullable overloads either pass null through or map it to the minimum value, and then call
 * the non-nullable forms.
 */
namespace Dalnonix.Cms;

internal static class DateTimeExtensions
{
    public static DateTimeOffset ToTimeStamp(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
        {
            return DateTimeOffset.MinValue;
        }

        return ToTimeStamp(dateTime.Value);
    }

    public static DateTimeOffset ToTimeStamp(this DateTime dateTime)
    {
        // The DateTime extremes become the DateTimeOffset extremes directly instead of going
        // through ToUniversalTime, so they stay exact sentinel values.
        if (dateTime == DateTime.MinValue)
        {
            return DateTimeOffset.MinValue;
        }

        if (dateTime == DateTime.MaxValue)
        {
            return DateTimeOffset.MaxValue;
        }

        return new DateTimeOffset(dateTime.ToUniversalTime(), TimeSpan.Zero);
    }

    public static DateTimeOffset? ToDateTimeOffset(this DateTime? dateTime)
    {
        if (!dateTime.HasValue)
        {
            return null;
        }

        // An Unspecified kind is treated as UTC here, because ToUniversalTime would otherwise
        // treat it as local time and shift it by the local offset.
        if (dateTime.Value.Kind == DateTimeKind.Unspecified)
        {
            dateTime = DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
        }

        return ToTimeStamp(dateTime);
    }

    public static DateTimeOffset? TruncateMilliseconds(this DateTimeOffset? dateTime)
    {
        if (!dateTime.HasValue)
        {
            return null;
        }

        // Subtracting the ticks left over past a whole second removes the sub-second part; for
        // example, 12:00:05.789 becomes 12:00:05.000.
        return dateTime.Value.AddTicks(-(dateTime.Value.Ticks % TimeSpan.TicksPerSecond));
    }

    public static DateTimeOffset TruncateMilliseconds(this DateTimeOffset dateTime)
    {
        return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerSecond));
    }
}
