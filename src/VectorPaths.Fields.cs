namespace BelvoNia;

public static partial class VectorPaths
{
    /// <summary>
    /// A payload field name made safe as a file-name part: ASCII letters, digits and '-' stay, any
    /// other character becomes '_' and its four hex digits, so distinct names stay distinct.
    /// </summary>
    public static string SanitizeField(string field)
    {
        var safe = new System.Text.StringBuilder(field.Length);
        foreach (var c in field)
        {
            if (char.IsAsciiLetterOrDigit(c) || c == '-')
            {
                safe.Append(c);
            }
            else
            {
                safe.Append('_').Append(((int)c).ToString("x4"));
            }
        }

        return safe.ToString();
    }
}
