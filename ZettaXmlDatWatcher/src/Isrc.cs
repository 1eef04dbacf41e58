/*
 * Recognises ISRC codes written with or without a hyphen or whitespace between their four parts
 * and returns them as 12 upper-case characters. Normalize accepts a string that holds only a code,
 * optionally preceded by "ISRC" and ":" or "=". FindMarked searches free text for a code within 40
 * characters after "ISRC". Both build their result from the same four captured groups.
 */
namespace ZettaXmlDatWatcher
{
    /// <summary>Normalisation / recherche des codes ISRC (CC-XXX-AA-NNNNN).</summary>
    internal static class Isrc
    {
        /// <summary>
        /// Two letters, three letters or digits, two digits, five digits; each separator between
        /// them is optional.
        /// </summary>
        private const string Core = @"([A-Za-z]{2})[-\s]?([A-Za-z0-9]{3})[-\s]?(\d{2})[-\s]?(\d{5})";
        private static readonly System.Text.RegularExpressions.Regex Bare = new System.Text.RegularExpressions.Regex(
            @"^\s*(?:ISRC\s*[:=]?\s*)?" + Core + @"\s*$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// The lookbehind lets a code start only right after "ISRC" or after a character that is
        /// not a letter or digit, so "ISRC: XFRZ031400212" is refused; the lookahead refuses
        /// trailing letters or digits.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Marked = new System.Text.RegularExpressions.Regex(
            @"ISRC[\s\S]{0,40}?(?:(?<![A-Za-z0-9])|(?<=ISRC))" + Core + @"(?![A-Za-z0-9])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>Code seul (éventuellement précédé de "ISRC") -> forme canonique, ou null.</summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            System.Text.RegularExpressions.Match m = Bare.Match(value);
            return m.Success ? Join(m) : null;
        }

        /// <summary>Recherche "ISRC" suivi d'un code dans un texte libre.</summary>
        public static string FindMarked(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            System.Text.RegularExpressions.Match m = Marked.Match(text);
            return m.Success ? Join(m) : null;
        }

        private static string Join(System.Text.RegularExpressions.Match m)
        {
            // Drops the separators and uppercases, e.g. "fr-z03-14-00212" becomes FRZ031400212.
            return (m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value).ToUpperInvariant();
        }
    }
}
