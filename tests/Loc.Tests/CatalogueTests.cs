/*
 * Scans the app's C# sources with regular expressions for each literal text key passed to the
 * localisation calls. It also rebuilds keys that wrappers prefix or that the lesson screens
 * assemble, and requires every key to exist in both bundled catalogues. Other facts check that the
 * catalogues share keys, have no empty texts, use the same placeholders, and give text to each
 * notification kind in NotificationsStore. SourceKeys blanks comments and records where string
 * literals lie, so a key-like call quoted inside a plain string is not counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Fenverel.Loc.Tests;

/// <summary>
/// The bundled text catalogues (Fenverel/Text/ar.json and en.json) against the keys the code
/// of 002 and 004 passes to Loc.Tr, TrNamed, Has, TryBundled, "key".Tr() and the T/Tr wrappers.
/// </summary>
public class CatalogueTests
{
    /// <summary>
    /// Every path below is built from this folder, the one that holds Fenverel.sln.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string[] SourceDirs = { "FenverelCore/src", "Fenverel/src" };

    // Wrappers that put a prefix before the key they are given.
    static readonly Dictionary<string, string> ClassPrefix = new()
    {
        ["BintRulesText"] = "bint.rules.", ["BintPanelUi"] = "bint.panels.", ["MatchRewards"] = "matchend.",
    };
    static readonly Dictionary<(string, string), string> BarePrefix = new()
    {
        [("BintRulesScreen", "Tr")] = "bint.panels.rules.",
        [("BintRulesScreen", "RT")] = "bint.rules.screen.",
        [("BintRulesEditorScreen", "R")] = "bint.rules.",
    };
    /// <summary>
    /// Calls qualified by these class names are skipped even when their method name matches.
    /// </summary>
    static readonly HashSet<string> NotLoc = new() { "RemoteAssets", "AccountLink", "CompWire" };

    /// <summary>
    /// Lit matches a one-line double-quoted literal with backslash escapes and captures its body
    /// without the quotes.
    /// </summary>
    const string Lit = "\"((?:[^\"\\\\\\n]|\\\\.)*)\"";
    /// <summary>
    /// Matches Class.Method("key"). Group 1 is the class, 2 the method and 3 the key, and the key
    /// must be followed by a comma or close paren, so "a" + b is not taken.
    /// </summary>
    static readonly Regex Qualified = new(@"\b([A-Za-z_]\w*)\s*\.\s*(Tr|T|TrNamed|Has|TryBundled|TryBundledArabic)\s*\(\s*" + Lit + @"(?=\s*[,)])");
    /// <summary>
    /// The extension form, "key".Tr( or "key".T(, which is taken without any prefix.
    /// </summary>
    static readonly Regex Extension = new(Lit + @"\s*\.\s*(Tr|T)\s*\(");
    /// <summary>
    /// An unqualified call. The lookbehind rejects a word character, dot, $, @ or quote just before
    /// it, so Foo.Tr and MyTr are left to other patterns.
    /// </summary>
    static readonly Regex Bare = new(@"(?<![\w.$@""])(Tr|T|TrNamed|Has|RT|R)\s*\(\s*" + Lit + @"(?=\s*[,)])");
    /// <summary>
    /// Matches Tr(cond ? "a" : "b"), optionally qualified by a listed class. Both branches are
    /// keys, and the condition may hold no quotes, parentheses or semicolons.
    /// </summary>
    static readonly Regex Ternary = new(@"(?<![\w"".])(?:(?:Loc|KkLoc|H|VipText|ShellScreen)\s*\.\s*)?(Tr|T)\s*\(\s*[^;""()]*?\?\s*" + Lit + @"\s*:\s*" + Lit + @"(?=\s*[,)])");
    /// <summary>
    /// The last class, struct or record declared before a match is taken as the type that owns it.
    /// </summary>
    static readonly Regex ClassDecl = new(@"\b(?:class|struct|record)\s+([A-Za-z_]\w*)");
    /// <summary>
    /// Matches const string X = "prefix.", a lower-case dotted value ending in a dot. Later uses of
    /// X + "..." are expanded with it.
    /// </summary>
    static readonly Regex ConstPrefix = new(@"\bconst\s+string\s+(\w+)\s*=\s*""([a-z0-9_.]+\.)""\s*;");
    /// <summary>
    /// Matches named placeholders such as {min} as well as positional ones such as {0}.
    /// </summary>
    static readonly Regex Placeholder = new(@"\{[A-Za-z0-9_]+\}");
    // Lesson texts: the lesson prefix, the lesson's id and a step's id joined with the part the
    // screens build: "do" for every step, "hint" (the Hint button) for every step but info and result.
    static readonly Dictionary<string, string> LessonPrefix = new()
    {
        ["LessonCatalog.cs"] = "tutorial.lessons.", ["BintLessonCatalog.cs"] = "bint_tutorial.lessons.",
    };
    /// <summary>
    /// Group 1 is a lesson id from a scene constant or new Lesson("id"). Groups 2 and 3 are the
    /// step kind and step id from a call such as DrawStep("id") or SomeQuiz("id").
    /// </summary>
    static readonly Regex LessonOrStep = new(@"(?:const\s+string\s+scene\s*=\s*|\bnew\s+Lesson\s*\(\s*)""(\w+)""|\b(?:new\s+)?(\w+?)(?:Step|Quiz)\s*\(\s*""(\w+)""");

    [Fact]
    public void EveryLiteralKeyInTheCodeHasArabicAndEnglishText()
    {
        var ar = Catalogue("ar");
        var en = Catalogue("en");
        var keys = SourceKeys();
        // More than 1000 keys must be found, so a scan that finds almost nothing cannot pass.
        Assert.True(keys.Count > 1000, "too few keys found: " + keys.Count);
        // Each missing key is listed with the file and line of its first use, sorted ordinally.
        var missing = keys.Where(k => !ar.ContainsKey(k.Key) || !en.ContainsKey(k.Key))
            .Select(k => k.Key + "  (" + k.Value + ")").OrderBy(s => s, StringComparer.Ordinal).ToList();
        Assert.True(missing.Count == 0, "keys without text:\n" + string.Join("\n", missing));
    }

    [Fact]
    public void ArabicAndEnglishHoldTheSameKeysAndPlaceholders()
    {
        var ar = Catalogue("ar");
        var en = Catalogue("en");
        var problems = new List<string>();
        foreach (var key in ar.Keys.Union(en.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            // A key found in only one catalogue is reported once and not checked any further.
            if (!ar.TryGetValue(key, out var a) || !en.TryGetValue(key, out var e)) { problems.Add(key + ": only in one language"); continue; }
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(e)) { problems.Add(key + ": empty text"); continue; }
            // Placeholders are compared as sorted distinct sets, so order and repeats may differ:
            // "{a} {b} {a}" matches "{b} {a}".
            if (!Marks(a).SequenceEqual(Marks(e))) problems.Add(key + ": " + e + " | " + a);
        }
        Assert.True(problems.Count == 0, string.Join("\n", problems));
    }

    /// <summary>The inbox shows a notification of every kind NotificationsStore.Kinds accepts, titled by a notifications.kind.* key.</summary>
    [Fact]
    public void EveryNotificationKindTheInboxAcceptsHasText()
    {
        var src = File.ReadAllText(Path.Combine(Root, "Fenverel", "src", "Notifications", "NotificationsStore.cs"));
        // Takes the body of the Kinds set initialiser straight from the source, up to its first
        // closing brace.
        var set = Regex.Match(src, @"HashSet<string> Kinds = new HashSet<string>\s*\{([^}]*)\}").Groups[1].Value;
        var kinds = Regex.Matches(set, Lit).Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("friendRequest", kinds);
        var both = Catalogue("ar").Keys.Intersect(Catalogue("en").Keys).ToList();
        // A kind passes when any key in both catalogues starts with notifications.<kind>. followed
        // by anything.
        var bare = kinds.Where(k => !both.Any(key => key.StartsWith("notifications." + k + ".", StringComparison.Ordinal))).ToList();
        Assert.True(bare.Count == 0, "notification kinds without text: " + string.Join(", ", bare));
    }

    static IEnumerable<string> Marks(string text)
        => Placeholder.Matches(text).Select(m => m.Value).Distinct().OrderBy(s => s, StringComparer.Ordinal);

    static Dictionary<string, string> Catalogue(string name)
    {
        var path = Path.Combine(Root, "Fenverel", "Text", name + ".json");
        using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
        // GetString throws on a non-string value, and a duplicate name makes ToDictionary throw,
        // so either fails the fact.
        return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
    }

    /// <summary>Every literal key with the first place it is used.</summary>
    static Dictionary<string, string> SourceKeys()
    {
        var keys = new Dictionary<string, string>();
        foreach (var dir in SourceDirs)
        foreach (var file in Directory.EnumerateFiles(Path.Combine(Root, dir), "*.cs", SearchOption.AllDirectories))
        {
            // Build output under obj folders is skipped.
            if (file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)) continue;
            var src = StripComments(File.ReadAllText(file), out var strings);
            var where = Path.GetRelativePath(Root, file);
            void Add(string key, int at)
            {
                // A match that starts strictly inside a non-interpolated string literal is
                // ignored.
                if (strings.Any(s => s.Start < at && at < s.End)) return;
                // Only the first location of a key is kept. Its line number counts newlines before
                // the match, which blanking leaves in place.
                keys.TryAdd(key, where + ":" + (src.Take(at).Count(c => c == '\n') + 1));
            }
            foreach (Match m in Qualified.Matches(src))
            {
                var q = m.Groups[1].Value;
                if (NotLoc.Contains(q)) continue;
                // A prefixing class adds its prefix, so BintPanelUi.T("x") is recorded as
                // bint.panels.x.
                Add((ClassPrefix.TryGetValue(q, out var p) ? p : "") + m.Groups[3].Value, m.Index);
            }
            // Extension keys are added with the file name only and skip the string-literal check.
            foreach (Match m in Extension.Matches(src))
                keys.TryAdd(m.Groups[1].Value, where);
            foreach (Match m in Bare.Matches(src))
            {
                var method = m.Groups[1].Value;
                // src[..m.Index] is the text before the match, and its last type declaration names
                // the owner.
                var owner = ClassDecl.Matches(src[..m.Index]).LastOrDefault()?.Groups[1].Value ?? "";
                string prefix;
                if (!BarePrefix.TryGetValue((owner, method), out prefix))
                {
                    // R and RT count only inside the class and method pairs listed in BarePrefix.
                    if (method is "R" or "RT") continue;
                    // Elsewhere a bare T in a prefixing class takes that class's prefix, and every
                    // other call takes none: T("x") inside BintRulesText gives bint.rules.x.
                    prefix = method == "T" && ClassPrefix.TryGetValue(owner, out var p) ? p : "";
                }
                Add(prefix + m.Groups[2].Value, m.Index);
            }
            foreach (Match m in Ternary.Matches(src))
            {
                var owner = ClassDecl.Matches(src[..m.Index]).LastOrDefault()?.Groups[1].Value ?? "";
                // Ternaries inside prefixing classes or BintRulesScreen are not recorded here.
                if (ClassPrefix.ContainsKey(owner) || owner == "BintRulesScreen") continue;
                Add(m.Groups[2].Value, m.Index);
                Add(m.Groups[3].Value, m.Index);
            }
            // For each prefix constant, finds Name + "key" or Name + (cond ? "a" : "b") used as an
            // argument. Groups 1 to 3 hold whichever literals matched, and each is added after the
            // prefix, so a constant "shop." with "title" gives shop.title.
            foreach (Match c in ConstPrefix.Matches(src))
            foreach (Match u in new Regex(@"(?<![\w.])" + c.Groups[1].Value + @"\s*\+\s*(?:" + Lit + @"|\([^;""()]*?\?\s*" + Lit + @"\s*:\s*" + Lit + @"\s*\))(?=\s*[,)?:])").Matches(src))
            foreach (var g in new[] { 1, 2, 3 })
                if (u.Groups[g].Success) Add(c.Groups[2].Value + u.Groups[g].Value, u.Index);
            // Lesson keys are built only in the files listed in LessonPrefix, chosen by file name.
            if (LessonPrefix.TryGetValue(Path.GetFileName(file), out var lp))
            {
                var lesson = "";
                foreach (Match m in LessonOrStep.Matches(src))
                {
                    // A lesson id applies to every step that follows it in the file, until the
                    // next lesson id.
                    if (m.Groups[1].Success) { lesson = m.Groups[1].Value; continue; }
                    // In LessonCatalog.cs, lesson basics followed by DrawStep("take") gives
                    // tutorial.lessons.basics.take.do.
                    Add(lp + lesson + "." + m.Groups[3].Value + ".do", m.Index);
                    // Info, BintInfo, Result and BintResult steps get no .hint key.
                    if (m.Groups[2].Value is not ("Info" or "BintInfo" or "Result" or "BintResult"))
                        Add(lp + lesson + "." + m.Groups[3].Value + ".hint", m.Index);
                }
            }
        }
        return keys;
    }

    /// <summary>The source with comments blanked out, and where its string literals lie.</summary>
    static string StripComments(string s, out List<(int Start, int End)> strings)
    {
        strings = new List<(int, int)>();
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            // A line comment becomes spaces up to, but not including, its newline. Every branch
            // appends as many characters as it consumes, so offsets and line numbers still match
            // the file.
            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                int j = s.IndexOf('\n', i); if (j < 0) j = s.Length;
                sb.Append(' ', j - i); i = j;
            }
            else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                // An unclosed block comment runs to the end of the text.
                int j = s.IndexOf("*/", i + 2, StringComparison.Ordinal); j = j < 0 ? s.Length : j + 2;
                foreach (var c in s.AsSpan(i, j - i)) sb.Append(c == '\n' ? '\n' : ' ');
                i = j;
            }
            else if (s[i] == '"' || s[i] == '\'' || (s[i] == '@' && i + 1 < s.Length && s[i + 1] == '"'))
            {
                // Char literals are walked too, so a quote inside one such as '"' does not start a
                // string.
                bool verbatim = s[i] == '@';
                char quote = verbatim ? '"' : s[i];
                int j = verbatim ? i + 2 : i + 1;
                while (j < s.Length)
                {
                    // In a verbatim string a doubled quote stands for one quote, while outside one
                    // a backslash skips the character after it.
                    if (verbatim && s[j] == '"' && j + 1 < s.Length && s[j + 1] == '"') { j += 2; continue; }
                    if (!verbatim && s[j] == '\\') { j += 2; continue; }
                    if (s[j] == quote) break;
                    j++;
                }
                // j stops on the closing quote, so j + 1 includes it, and an unclosed literal is
                // capped at the end of the text.
                j = Math.Min(j + 1, s.Length);
                // An interpolated string's holes are code, so keys called there count.
                if (quote == '"' && (i == 0 || s[i - 1] != '$')) strings.Add((i, j));
                // The literal is copied unchanged, and only double-quoted ones were recorded, so
                // char literals never hide a key.
                sb.Append(s, i, j - i); i = j;
            }
            else sb.Append(s[i++]);
        }
        return sb.ToString();
    }

    static string FindRoot()
    {
        // Walks up from the folder holding the test binaries until one contains Fenverel.sln, and
        // throws if none does.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Fenverel.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Fenverel.sln not found above " + AppContext.BaseDirectory);
    }
}
