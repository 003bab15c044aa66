using System;
using System.Text;

namespace ZalteRio
{
    // The one way a human-entered code is checked: its groups, separator,
    // optional prefix and the alphabet each typed character folds into.
    public sealed class CodeFormat
    {
        public readonly string Name;
        public readonly int[] Groups;
        public readonly char Separator;
        public readonly char PlaceholderChar;
        public readonly string OptionalPrefix;
        /// <summary>
        /// The fold returns the canonical character, or the character 0 to reject it.
        /// </summary>
        readonly Func<char, char> _fold;      // null char = not this alphabet

        const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public CodeFormat(string name, int[] groups, char separator,
            char placeholderChar, string optionalPrefix,
            Func<char, char> fold)
        {
            Name = name; Groups = groups; Separator = separator;
            PlaceholderChar = placeholderChar;
            OptionalPrefix = optionalPrefix ?? "";
            _fold = fold;
        }

        /// <summary>
        /// The total number of code characters, without separators or prefix: for example, 4+4+4+4
        /// = 16.
        /// </summary>
        public int Capacity
        {
            get { int n = 0; foreach (var g in Groups) n += g; return n; }
        }

        /// <summary>
        /// Throws if the format was built with a null fold.
        /// </summary>
        public char Fold(char c) { return _fold(c); }

        // The placeholder in the format's own alphabet (X or 0), grouped
        // with the separator.
        public string Placeholder
        {
            get {
                StringBuilder sb = new StringBuilder();
                for (int g = 0; g < Groups.Length; g++) {
                    if (g > 0) sb.Append(Separator);
                    sb.Append(PlaceholderChar, Groups[g]);
                }
                return sb.ToString();
            }
        }

        // ASCII, Arabic-Indic and Extended Arabic-Indic (Persian) digits
        // all read as 0-9.
        static char Digit(char c)
        {
            if (c >= '0' && c <= '9') return c;
            // Arabic-Indic digits map by offset: U+0663 becomes '3'.
            if (c >= '\u0660' && c <= '\u0669')
                return (char)('0' + (c - '\u0660'));
            if (c >= '\u06F0' && c <= '\u06F9')
                return (char)('0' + (c - '\u06F0'));
            return (char)0;
        }

        /// <summary>
        /// Digits come first, folded to ASCII. Letters are only uppercased from ASCII, and anything
        /// else is rejected.
        /// </summary>
        static char Upper(char c)
        {
            char d = Digit(c);
            if (d != (char)0) return d;
            if (c >= 'a' && c <= 'z') return (char)(c - 32);
            if (c >= 'A' && c <= 'Z') return c;
            return (char)0;
        }

        // The licence key: four groups of four. Confusable I/L accepted AS 1
        // and O as 0.
        public static readonly CodeFormat LicenceKey = new CodeFormat(
            "licence_key", new int[] {4, 4, 4, 4}, '-', 'X', "",
            (char c) => {
                char u = Upper(c);
                // U is not folded and is not in the alphabet, so it is rejected.
                if (u == 'I' || u == 'L') u = '1'; else if (u == 'O') u = '0';
                return (u != 0 && "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(u) >= 0) ? u : (char)0;
            });

        // The licence card: five groups of four, letters and digits as typed.
        public static readonly CodeFormat LicenceCardCode = new CodeFormat(
            "licence_card", new int[] {4, 4, 4, 4, 4}, '-', 'X', "",
            Upper);

        // The extension code: two groups of four under the prefix EXT,
        // folded like the licence key.
        public static readonly CodeFormat ExtensionCode = new CodeFormat(
            "extension_code", new int[] {4, 4}, '-', 'X', "EXT",
            (char c) => {
                char u = Upper(c);
                if (u == 'I' || u == 'L') u = '1'; else if (u == 'O') u = '0';
                return (u != 0 && "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(u) >= 0) ? u : (char)0;
            });

        // The sync joining code: 8 characters. Digits 0 and 1 left out so a
        // paper copy is unambiguous whatever font printed it.
        public static readonly CodeFormat SyncJoinCode = new CodeFormat(
            "sync_code", new int[] {4, 4}, '-', 'X', "",
            (char c) => {
                char u = Upper(c);
                // I, L, O and U are rejected here too, because this alphabet leaves them out.
                return (u != 0 && "23456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(u) >= 0) ? u : (char)0;
            });

        // The pairing code: six digits in one group.
        public static readonly CodeFormat PairingCode = new CodeFormat(
            "pairing_code", new int[] {6}, '-', '0', "",
            (char c) => Digit(c));
    }
}
