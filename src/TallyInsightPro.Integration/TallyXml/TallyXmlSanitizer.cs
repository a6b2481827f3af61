using System.Text;
using System.Text.RegularExpressions;

namespace TallyInsightPro.Integration.TallyXml;

/// <summary>
/// Cleans up raw XML copied out of TallyPrime's diagnostic/debug screens before it's
/// handed to the XML parser:
///  - drops C0 control characters other than tab, line feed and carriage return
///  - replaces the &#4; sequence and stray unescaped ampersands
///  - deletes colon-prefixed elements (e.g. DSPTRADEROUT.LIST:AMT) that contain no
///    further colon-prefixed elements, which a strict XML parser would reject
///
/// Only needed for the "paste diagnostic XML" path; normal HTTP export output is
/// already clean XML.
/// </summary>
public static partial class TallyXmlSanitizer
{
    // Matches a self-closing colon-prefixed element, or one whose content holds no
    // further colon-prefixed opening tag.
    [GeneratedRegex(@"<(?<name>[A-Za-z_][\w.]*:[\w.]+)(?:\s[^>]*?)?/>|<(?<name>[A-Za-z_][\w.]*:[\w.]+)(?:\s[^>]*?)?>(?:(?!<[A-Za-z_][\w.]*:).)*?</\k<name>>", RegexOptions.Singleline)]
    private static partial Regex ColonPrefixedElement();

    public static string Sanitize(string rawXml)
    {
        var builder = new StringBuilder(rawXml.Length);

        // Characters at or above space are all kept, including DEL and C1 controls.
        foreach (var c in rawXml)
        {
            // Keep tab/LF/CR, drop the rest of C0.
            if (c == '\t' || c == '\n' || c == '\r' || c >= ' ')
            {
                builder.Append(c);
            }
        }

        // Only an ampersand with a space on each side is escaped; one touching other text stays as
        // it is.
        var cleaned = builder.ToString().Replace("&#4;", string.Empty).Replace(" & ", " &amp; ");

        // Loop until a pass leaves the text unchanged — outer tags of a nested,
        // colon-prefixed pair only become deletable once their inner tag has been
        // stripped on the previous pass.
        string previous;
        // Each pass removes only the innermost colon-prefixed elements, so nesting depth n needs n
        // passes plus one that changes nothing.
        do
        {
            previous = cleaned;
            cleaned = ColonPrefixedElement().Replace(cleaned, string.Empty);
        }
        while (cleaned != previous);

        return cleaned;
    }

    /// <summary>
    /// Convenience for feeding the sanitised text straight into TallyResponseParser,
    /// which takes a Stream rather than a string.
    /// </summary>
    public static Stream SanitizeToStream(string rawXml)
        => new MemoryStream(Encoding.UTF8.GetBytes(Sanitize(rawXml)));
}
