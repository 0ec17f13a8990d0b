/*
 * Builds and parses entity tags that store a last-modified time as the quoted hexadecimal form of
 * its UTC ticks, so a tag sent back by a client can be turned into a timestamp again.
 */
namespace Dalnonix.Cms.Headers;

using System;
using System.Globalization;

internal static class EntityTagUtility
{
    public static string? ToEntityTag(DateTimeOffset lastModified)
    {
        if (lastModified == DateTimeOffset.MinValue)
        {
            // There's nothing to track, so ignore
            return null;
        }

        // For example, UtcTicks of 255 gives the tag "ff" wrapped in double quotes.
        return ToQuotedTag(lastModified.UtcTicks.ToString("x", CultureInfo.InvariantCulture));
    }

    public static bool TryParse(string etag, out DateTimeOffset lastModified)
    {
        // Only quote characters are trimmed, so a weak tag such as W/"ff" fails to parse. Tick
        // counts outside the DateTime range are rejected, so the constructor below cannot throw.
        if (long.TryParse(
                ToUnquotedString(etag),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var ticks) && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
        {
            lastModified = new DateTimeOffset(ticks, TimeSpan.Zero);

            return true;
        }

        lastModified = DateTimeOffset.MinValue;

        return false;
    }

    public static string ToUnquotedString(string etag)
    {
        return etag.Trim('\"');
    }

    public static string ToQuotedTag(string rawTag)
    {
        return @"""" + rawTag + @"""";
    }
}
