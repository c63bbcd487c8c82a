// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// Namespaces KeePassLib.Cryptography (quality estimate, popular words) and
// KeePassLib.Cryptography.PasswordGenerator (character-set and pattern generator).
using System.Security.Cryptography;
using System.Text;
using KeePassLib.Security;

namespace KeePassLib.Cryptography
{
    // Words that the estimate rates as weak.
    public static class PopularPasswords
    {
        private static readonly HashSet<string> Words = new(StringComparer.OrdinalIgnoreCase);
        private static int _longest;
        internal static int Count { get { lock (Words) return Words.Count; } }
        internal static int Longest { get { lock (Words) return _longest; } }

        public static void Add(byte[] data, bool gzipped)
        {
            if (gzipped)
            {
                using var gz = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                data = ms.ToArray();
            }
            lock (Words)
                foreach (var w in Encoding.UTF8.GetString(data).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                    if (Words.Add(w)) _longest = Math.Max(_longest, w.Length);
        }

        internal static bool Contains(string word) { lock (Words) return Words.Contains(word); }
    }

    // Bits of entropy. Every character costs log2 of the pool its classes span; cheaper readings
    // win where they fit: repeats, ascending/descending runs, and popular words (also with
    // leetspeak digits), found by a shortest-path over the positions.
    public static class QualityEstimation
    {
        public static uint EstimatePasswordBits(char[] password)
        {
            int n = password?.Length ?? 0;
            if (n == 0) return 0;
            string pw = new(password);
            double charBits = Math.Log2(PoolSize(pw));
            var best = new double[n + 1];
            Array.Fill(best, double.MaxValue);
            best[0] = 0;
            for (int i = 0; i < n; i++)
            {
                if (best[i] == double.MaxValue) continue;
                Relax(best, i + 1, best[i] + charBits);
                // The same character repeated.
                int r = i + 1;
                while (r < n && pw[r] == pw[i]) r++;
                for (int k = i + 3; k <= r; k++) Relax(best, k, best[i] + charBits + Math.Log2(k - i));
                // Runs like "abc", "321".
                for (int step = -1; step <= 1; step += 2)
                {
                    int s = i + 1;
                    while (s < n && pw[s] - pw[s - 1] == step) s++;
                    for (int k = i + 3; k <= s; k++) Relax(best, k, best[i] + charBits + 1 + Math.Log2(k - i));
                }
                // Popular words.
                int words = PopularPasswords.Count;
                if (words > 0)
                    for (int k = i + 3; k <= Math.Min(n, i + PopularPasswords.Longest); k++)
                        if (PopularPasswords.Contains(pw[i..k]) || PopularPasswords.Contains(Unleet(pw[i..k])))
                            Relax(best, k, best[i] + Math.Log2(words) + 1 + CaseBits(pw[i..k]));
            }
            return (uint)Math.Ceiling(best[n]);
        }

        private static void Relax(double[] best, int k, double cost)
        {
            if (cost < best[k]) best[k] = cost;
        }

        private static int PoolSize(string pw)
        {
            int size = 0;
            if (pw.Any(char.IsAsciiLetterLower)) size += 26;
            if (pw.Any(char.IsAsciiLetterUpper)) size += 26;
            if (pw.Any(char.IsAsciiDigit)) size += 10;
            if (pw.Any(c => c is >= ' ' and <= '~' && !char.IsAsciiLetterOrDigit(c))) size += 33;
            if (pw.Any(c => c > '~')) size += 100;
            if (pw.Any(c => c < ' ')) size += 32;
            return size;
        }

        private static double CaseBits(string word) => word.Any(char.IsUpper) && word.Any(char.IsLower) ? 1 : 0;

        private static string Unleet(string s) => string.Concat(s.Select(c => c switch
        {
            '0' => 'o', '1' => 'l', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't', '@' => 'a', '$' => 's', _ => c
        }));
    }
}

namespace KeePassLib.Cryptography.PasswordGenerator
{
    /// <summary>
    /// This stub lacks the Custom generator type that KeePassLib also has.
    /// </summary>
    public enum PasswordGeneratorType { CharSet, Pattern }

    public enum PwgError { Success, TooFewCharacters, InvalidCharSet, InvalidPattern }

    public sealed class PwCharSet
    {
        public const string UpperCase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public const string LowerCase = "abcdefghijklmnopqrstuvwxyz";
        public const string Digits = "0123456789";
        public const string PrintableAsciiSpecial = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
        internal const string LookAlike = "O0Il1|";

        private readonly List<char> _chars = new();

        public uint Size => (uint)_chars.Count;
        public void Clear() => _chars.Clear();
        public void Add(string chars)
        {
            foreach (char c in chars ?? "")
                if (!_chars.Contains(c)) _chars.Add(c);
        }

        internal IReadOnlyList<char> Chars => _chars;
    }

    public sealed class PwProfile
    {
        public PasswordGeneratorType GeneratorType { get; set; }
        public uint Length { get; set; } = 20;
        public PwCharSet CharSet { get; } = new();
        public string Pattern { get; set; } = "";
        public bool ExcludeLookAlike { get; set; }
        public bool NoRepeatingCharacters { get; set; }
        public string ExcludeCharacters { get; set; } = "";
    }

    public static class PwGenerator
    {
        // entropy and pool are accepted as callers pass them (null); the system RNG draws.
        public static PwgError Generate(out ProtectedString password, PwProfile profile, byte[]? entropy, object? pool)
        {
            password = new ProtectedString(true, "");
            ArgumentNullException.ThrowIfNull(profile);
            List<List<char>>? slots;
            if (profile.GeneratorType == PasswordGeneratorType.Pattern)
            {
                slots = ParsePattern(profile.Pattern ?? "");
                if (slots == null || slots.Count == 0) return PwgError.InvalidPattern;
            }
            else
            {
                if (profile.CharSet.Size == 0) return PwgError.InvalidCharSet;
                slots = Enumerable.Range(0, (int)profile.Length).Select(_ => profile.CharSet.Chars.ToList()).ToList();
            }

            var used = new HashSet<char>();
            var sb = new StringBuilder();
            foreach (var slot in slots)
            {
                var pool1 = slot.Where(c => !(profile.ExcludeCharacters ?? "").Contains(c)
                    && !(profile.ExcludeLookAlike && PwCharSet.LookAlike.Contains(c))
                    && !(profile.NoRepeatingCharacters && used.Contains(c))).ToList();
                if (pool1.Count == 0) return slot.Count == 0 ? PwgError.InvalidCharSet : PwgError.TooFewCharacters;
                char pick = pool1[RandomNumberGenerator.GetInt32(pool1.Count)];
                used.Add(pick);
                sb.Append(pick);
            }
            password = new ProtectedString(true, sb.ToString());
            return PwgError.Success;
        }

        // KeePass pattern language: u upper, l lower, d digit, a lower+digit, U upper+digit,
        // A letters+digits, L letters, h/H hex, s special, S printable ASCII, \x literal,
        // [...] a set of the above and literals, {n} repeats the item before. null = invalid.
        private static List<List<char>>? ParsePattern(string pattern)
        {
            var slots = new List<List<char>>();
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '\\')
                {
                    if (++i >= pattern.Length) return null;
                    slots.Add([pattern[i]]);
                }
                else if (c == '[')
                {
                    var set = new List<char>();
                    for (i++; ; i++)
                    {
                        if (i >= pattern.Length) return null;
                        if (pattern[i] == ']') break;
                        if (pattern[i] == '\\')
                        {
                            if (++i >= pattern.Length) return null;
                            set.Add(pattern[i]);
                        }
                        else set.AddRange(Class(pattern[i]) ?? pattern[i].ToString());
                    }
                    if (set.Count == 0) return null;
                    slots.Add(set.Distinct().ToList());
                }
                else if (c == '{')
                {
                    int end = pattern.IndexOf('}', i);
                    if (end < 0 || slots.Count == 0 || !int.TryParse(pattern.AsSpan(i + 1, end - i - 1), out int count) || count < 0 || count > 4096)
                        return null;
                    var last = slots[^1];
                    slots.RemoveAt(slots.Count - 1);
                    for (int k = 0; k < count; k++) slots.Add(last);
                    i = end;
                }
                else slots.Add((Class(c) ?? c.ToString()).ToList());
            }
            return slots;
        }

        /// <summary>
        /// Only these letters are placeholders in this stub. Others such as v, c, b or p become
        /// literal characters, unlike KeePass, where they stand for character classes. A ^ inside
        /// [...] is also a literal here and excludes nothing.
        /// </summary>
        private static string? Class(char c) => c switch
        {
            'u' => PwCharSet.UpperCase,
            'l' => PwCharSet.LowerCase,
            'd' => PwCharSet.Digits,
            'a' => PwCharSet.LowerCase + PwCharSet.Digits,
            'U' => PwCharSet.UpperCase + PwCharSet.Digits,
            'A' => PwCharSet.UpperCase + PwCharSet.LowerCase + PwCharSet.Digits,
            'L' => PwCharSet.UpperCase + PwCharSet.LowerCase,
            'h' => "0123456789abcdef",
            'H' => "0123456789ABCDEF",
            's' => PwCharSet.PrintableAsciiSpecial,
            'S' => PwCharSet.UpperCase + PwCharSet.LowerCase + PwCharSet.Digits + PwCharSet.PrintableAsciiSpecial,
            _ => null
        };
    }
}
