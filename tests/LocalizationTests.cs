using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CybeNex.IfcRequirements;

namespace ModelInput.Tests;

// L.Configure changes process-wide state; the assembly runs its tests one at a time (RevitSideTests.cs).
public class LocalizationTests
{
    const string Summary = "{0} zapisano; {1} pominięto; {2} zablokowano. Projekt nie został zapisany na dysku.";

    [Fact]
    public void StatusAndMessageFollowRevitLanguage()
    {
        string before = L.Language;
        try
        {
            L.Configure("German");
            Assert.Equal("KONFLIKT — Entscheidung erforderlich", L.T("KONFLIKT — wymaga decyzji"));
            Assert.Equal("1 geschrieben; 2 übersprungen; 3 blockiert. Das Projekt wurde nicht auf dem Datenträger gespeichert.", L.F(Summary, 1, 2, 3));
            L.Configure("Polish");
            Assert.Equal("KONFLIKT — wymaga decyzji", L.T("KONFLIKT — wymaga decyzji"));
            Assert.Equal("1 zapisano; 2 pominięto; 3 zablokowano. Projekt nie został zapisany na dysku.", L.F(Summary, 1, 2, 3));
            L.Configure("English_USA");
            Assert.Equal("CONFLICT — decision required", L.T("KONFLIKT — wymaga decyzji"));
            Assert.Equal("1 written; 2 skipped; 3 blocked. The project has not been saved to disk.", L.F(Summary, 1, 2, 3));
            // Prefix keys translate their start and keep the rest.
            Assert.Equal("Missing BCF file: a.ifc", L.T("Brak pliku BCF: a.ifc"));
        }
        finally
        {
            L.Configure(before);
        }
    }

    [Fact]
    public void EveryLiteralPassedToLHasARowInEachTable()
    {
        // A literal (or "a" + "b" chain) that is the whole first argument of L.T or L.F, and the
        // row statuses that reach L.T(row.Status).
        const string literal = "\"(?:[^\"\\\\\\r\\n]|\\\\.)*\"";
        var call = new Regex(@"\bL\.[TF]\(\s*(" + literal + @"(?:\s*\+\s*" + literal + @")*)\s*[,)]");
        var status = new Regex(@"\bStatus\s*=\s*(" + literal + @")\s*;");
        string src = Path.Combine(RepoRoot(), "001_CybeNexIfcRequirements", "src");
        var keys = Directory.GetFiles(src, "*.cs")
            .Where(f => Path.GetFileName(f) != "ReturnPacket.cs" && Path.GetFileName(f) != "ImportForms.cs")
            .SelectMany(f => { string text = File.ReadAllText(f); return call.Matches(text).Cast<Match>().Concat(status.Matches(text).Cast<Match>()).Select(m => Path.GetFileName(f) + ": " + Decode(m.Groups[1].Value)); })
            .Distinct().ToList();
        Assert.True(keys.Count > 100, "too few literals found: " + keys.Count);
        foreach (string language in new[] { "pl", "en", "de" })
        {
            using Stream stream = typeof(L).Assembly.GetManifestResourceStream("ModelInput.Strings." + language + ".xml");
            Assert.NotNull(stream);
            var table = XDocument.Load(stream).Root.Elements("text").Select(e => (string)e.Attribute("key")).ToHashSet(StringComparer.Ordinal);
            var missing = keys.Where(k => !table.Contains(k.Substring(k.IndexOf(": ", StringComparison.Ordinal) + 2))).ToList();
            Assert.True(missing.Count == 0, language + " table lacks: " + string.Join(" | ", missing));
        }
    }

    // Joins the chain's literals and turns C# escapes (\n, \", \\, \uXXXX) into their characters.
    static string Decode(string chain) =>
        string.Concat(Regex.Matches(chain, "\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>().Select(m => Regex.Unescape(m.Groups[1].Value)));

    internal static string RepoRoot()
    {
        // xunit may shadow-copy the test assembly, so start from the code base, not Location.
        var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(LocalizationTests).Assembly.CodeBase).LocalPath));
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ModelInput.slnx"))) dir = dir.Parent;
        Assert.NotNull(dir);
        return dir.FullName;
    }
}
