/*
 * Imports a BCF 3.0 zip package and returns the IFC comparison built from its embedded snippets.
 * Load checks size limits, indexes entries by normalized path, validates bcf.version and
 * extensions.xml, and then walks each topic folder's markup.bcf to gather the bytes of internal
 * IFC BIM snippets. Some topics are skipped with a warning: those without a snippet, with an
 * unsupported snippet type, or with an external snippet. Other inconsistencies throw
 * InvalidDataException. The gathered bytes, deduplicated by path, are passed to
 * IfcPropertyReader.Compare together with the original file. Every entry is read through Read and
 * every XML document is parsed through Xml.
 */
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
namespace CybeNex.IfcRequirements;
public sealed class BcfImportSource {
    /// <summary>
    /// Only Load sets these properties, through its object initializer; default! just satisfies
    /// nullability until then.
    /// </summary>
    public ReturnPacket Packet { get; private set; } = default!; public List<string> Warnings { get; private set; } = default!;
    public static BcfImportSource Load(string path, string originalPath) {
        // Both files are capped at 104,857,600 bytes (100 MiB) before the zip is opened.
        if (new FileInfo(path).Length > 104_857_600 || new FileInfo(originalPath).Length > 104_857_600) throw new InvalidDataException(L.T("Limit pliku: 100 MB."));
        var warnings = new List<string>(); var ifcs = new List<byte[]>();
        using (var zip = ZipFile.OpenRead(path)) {
            // This check uses the declared uncompressed lengths. Read later enforces that each
            // entry's actual bytes match its declared length.
            if (zip.Entries.Count > 10000 || zip.Entries.Sum(e => e.Length) > 104_857_600) throw new InvalidDataException(L.T("Pakiet BCF przekracza limit rozpakowanych danych."));
            // Entries are keyed by normalized path so that references built as folder + "/" +
            // reference find them. Two entries that normalize alike, such as "a/b" and "a\\b",
            // throw instead of one hiding the other.
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal); foreach (var e in zip.Entries) { var n = Normalize(e.FullName); if (entries.ContainsKey(n)) throw new InvalidDataException(L.T("Powielona ścieżka w BCF.")); entries.Add(n, e); }
            var version = Xml(Read(entries, "bcf.version")).Root;
            if (version?.Name != "Version" || (string?)version.Attribute("VersionId") != "3.0") throw new InvalidDataException(L.T("Wymagany BCF 3.0."));
            var extensions = Xml(Read(entries, "extensions.xml")).Root;
            if (extensions?.Name != "Extensions") throw new InvalidDataException(L.T("Brak poprawnych rozszerzeń BCF."));
            // Each set holds the values declared in extensions.xml. A missing list gives an empty
            // set, so every topic or snippet that needs it fails validation below.
            var snippets = new HashSet<string>(extensions.Element("SnippetTypes")?.Elements("SnippetType").Select(e => e.Value) ?? Enumerable.Empty<string>());
            var topics = new HashSet<string>(extensions.Element("TopicTypes")?.Elements("TopicType").Select(e => e.Value) ?? Enumerable.Empty<string>());
            var statuses = new HashSet<string>(extensions.Element("TopicStatuses")?.Elements("TopicStatus").Select(e => e.Value) ?? Enumerable.Empty<string>());
            var seen = new HashSet<string>(); int topicsSeen = 0;
            // Only keys ending in "/markup.bcf" are treated as topics, so a markup.bcf at the
            // package root is ignored.
            foreach (var item in entries.Where(e => e.Key.EndsWith("/markup.bcf", StringComparison.Ordinal))) {
                // The folder must be a single segment: "a/b/markup.bcf" yields "a/b", which
                // throws.
                var folder = item.Key[..item.Key.LastIndexOf('/')]; if (folder.Contains("/")) throw new InvalidDataException(L.T("Nieprawidłowy folder tematu BCF."));
                var markup = Xml(Read(item.Value)).Root; var topic = markup?.Element("Topic");
                // The folder must be a "D"-format GUID and must equal the Topic Guid attribute
                // exactly as a string, so letter case must match. TopicType and TopicStatus must
                // also be declared.
                if (markup?.Name != "Markup" || topic is null || !Guid.TryParseExact(folder, "D", out _) || (string?)topic.Attribute("Guid") != folder || !topics.Contains((string?)topic.Attribute("TopicType")!) || !statuses.Contains((string?)topic.Attribute("TopicStatus")!)) throw new InvalidDataException(L.T("Nieprawidłowy temat BCF."));
                // Valid topics are counted even when they are skipped, so a package whose topics
                // all lack snippets fails at the final check because ifcs is empty.
                topicsSeen++; var snippetsInTopic = topic.Elements("BimSnippet").ToList(); if (snippetsInTopic.Count == 0) { warnings.Add(folder + L.T(": temat bez IFC Snippet — pominięto.")); continue; }
                if (snippetsInTopic.Count != 1) throw new InvalidDataException(L.T("Powielony BIM Snippet."));
                var snippet = snippetsInTopic[0]; string type = (string)snippet.Attribute("SnippetType")!; if (!snippets.Contains(type)) throw new InvalidDataException(L.T("Typ snippet nie jest zadeklarowany w BCF."));
                if (type != "IFC" && type != "IFC4" && type != "IFC2X3") { warnings.Add(folder + L.T(": nieobsługiwany typ BIM Snippet ") + type); continue; }
                // A missing IsExternal attribute means the snippet is internal.
                // XmlConvert.ToBoolean accepts only true, false, 1 or 0 and throws on anything
                // else.
                bool external = false; if (snippet.Attribute("IsExternal") is not null) external = XmlConvert.ToBoolean((string)snippet.Attribute("IsExternal")!);
                if (external) { warnings.Add(folder + L.T(": zewnętrzny IFC Snippet — dołącz go do BCF; plik nie został pobrany.")); continue; }
                if (!Uri.TryCreate(snippet.Element("ReferenceSchema")?.Value, UriKind.Absolute, out _)) throw new InvalidDataException(L.T("Brak referencji schematu IFC Snippet."));
                // A colon or a leading slash or backslash is rejected here. ".." segments are left
                // for Normalize, which throws if they climb above the package root.
                var reference = snippet.Element("Reference")?.Value; if (string.IsNullOrWhiteSpace(reference) || reference.Contains(":") || reference.StartsWith("/") || reference.StartsWith("\\")) throw new InvalidDataException(L.T("Nieprawidłowa wewnętrzna referencja IFC Snippet."));
                // The path resolves relative to the topic folder: folder "G" with
                // "../shared/m.ifc" becomes "shared/m.ifc". Topics that share a file load it only
                // once.
                var ifcPath = Normalize(folder + "/" + reference); if (seen.Add(ifcPath)) ifcs.Add(Read(entries, ifcPath));
            }
            if (topicsSeen == 0 || ifcs.Count == 0) throw new InvalidDataException(L.T("BCF nie zawiera wewnętrznego IFC Snippet do importu. ") + string.Join(" ", warnings.Take(3)));
        }
        var packet = IfcPropertyReader.Compare(ifcs, File.ReadAllBytes(originalPath), out var compareWarnings); warnings.AddRange(compareWarnings);
        return new BcfImportSource { Packet = packet, Warnings = warnings };
    }
    // BCF is an attacker-controlled archive. DTDs/doctypes are rejected outright so billion-laughs and XXE-style expansions cannot inflate memory or resolve external resources.
    private static XDocument Xml(byte[] bytes) { var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4_194_304}; using(var m=new MemoryStream(bytes)) using(var reader=XmlReader.Create(m,settings)) return XDocument.Load(reader); }
    private static byte[] Read(Dictionary<string, ZipArchiveEntry> entries, string name) { if (!entries.TryGetValue(name, out var e)) throw new InvalidDataException(L.T("Brak pliku BCF: ") + name); return Read(e); }
    /// <summary>
    /// Copies the entry in 8 KB chunks and throws once the data would exceed 100 MiB or the
    /// declared Length. It throws again if the data ends short, so the result always has exactly
    /// the declared length.
    /// </summary>
    private static byte[] Read(ZipArchiveEntry entry) { using var stream=entry.Open(); using var m=new MemoryStream(); var buf=new byte[8192]; int total; while((total=stream.Read(buf,0,buf.Length))>0){ if(m.Length+total>104_857_600 || m.Length+total>entry.Length) throw new InvalidDataException(L.T("Przekroczony rozmiar pliku BCF.")); m.Write(buf,0,total);} if(m.Length!=entry.Length) throw new InvalidDataException(L.T("Niekompletny plik BCF.")); return m.ToArray(); }
    /// <summary>
    /// "x\\.\\y//../z" becomes "x/z": backslashes turn into slashes, empty and "." segments are
    /// dropped, and ".." pops one segment. "../z" throws because there is nothing to pop.
    /// </summary>
    private static string Normalize(string path){ if(path.StartsWith("/")||path.StartsWith("\\")||path.Contains(":")) throw new InvalidDataException(L.T("Nieprawidłowa ścieżka BCF.")); var parts=new List<string>(); foreach(var part in path.Replace('\\','/').Split('/')){ if(part==""||part==".")continue; if(part==".."){if(parts.Count==0)throw new InvalidDataException(L.T("Referencja wychodzi poza pakiet BCF.")); parts.RemoveAt(parts.Count-1);}else parts.Add(part);} return string.Join("/",parts); }
}
