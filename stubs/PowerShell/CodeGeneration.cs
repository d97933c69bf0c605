// Part of the PowerShell stand-in: the quoting helper the suite uses to put a value inside '...'.
namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>Doubles every single quote (straight or typographic) so the text stays one literal.</summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var builder = new Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                builder.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
