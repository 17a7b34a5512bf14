/*
 * Checks the IFC requirements code against small inputs that each test builds as text. Ifc wraps
 * entity lines in an IFC4 STEP file that has a project and its unit assignment, and Elements adds
 * a wall and a door with property sets. Packet writes the JSON change packet, Returned adds that
 * packet to an edited copy, and Bcf packs a snippet into a BCF zip. All files go into one
 * temporary folder per test: xUnit makes a new instance for each test and disposes it afterwards.
 * The tests check the results that are accepted and the InvalidDataException messages for input
 * that is rejected.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CybeNex.IfcRequirements;

namespace ModelInput.Tests;

public sealed class IfcTests : IDisposable
{
    /// <summary>
    /// Fixed 22-character GlobalIds, so the guid fields in the packet name the same project, wall
    /// and door as the IFC text does.
    /// </summary>
    const string Project = "0Prj000000000000000000", Wall = "1Wal000000000000000000", Door = "1Dor000000000000000000";
    /// <summary>
    /// A uniquely named folder under the temp path for this instance; Dispose deletes it together
    /// with every file written there.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IfcTests-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    // A project whose units are the given references; #3 is millimetres.
    static string Ifc(string data, string units = "#3") =>
        "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('t.ifc','',(''),(''),'','','');\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
        $"#1=IFCPROJECT('{Project}',$,'P',$,$,$,$,$,#2);\n#2=IFCUNITASSIGNMENT(({units}));\n#3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n" + data + "ENDSEC;\nEND-ISO-10303-21;\n";

    // A wall with a fire rating and a width, and a door whose pset lists the given properties.
    static string Elements(string fire, string width, string door) =>
        $"#10=IFCWALL('{Wall}',$,'Wall',$,$,$,$,$);\n#11=IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('{fire}'),$);\n#12=IFCPROPERTYSINGLEVALUE('Width',$,IFCLENGTHMEASURE({width}),$);\n" +
        "#13=IFCPROPERTYSET('2Set000000000000000001',$,'Pset_WallCommon',$,(#11,#12));\n#14=IFCRELDEFINESBYPROPERTIES('3Rel000000000000000001',$,$,$,(#10),#13);\n" +
        $"#20=IFCDOOR('{Door}',$,'Door',$,$,$,$,$);\n#21=IFCPROPERTYSET('2Set000000000000000002',$,'Pset_DoorCommon',$,({door}));\n#22=IFCRELDEFINESBYPROPERTIES('3Rel000000000000000002',$,$,$,(#20),#21);\n" +
        "#23=IFCPROPERTYSINGLEVALUE('IsExternal',$,IFCBOOLEAN(.F.),$);\n#24=IFCPROPERTYSINGLEVALUE('AcousticRating',$,IFCLABEL('R32'),$);\n";

    /// <summary>
    /// The packet lists the three edits that Returned puts into the file: FireRating on the wall
    /// goes from EI30 to `fire`, Width goes from 100 to 120 and carries a length dataType and an mm
    /// label, and AcousticRating is added to the door where it was absent before. The raw string
    /// uses three dollar signs, so only {{{...}}} is interpolated and single braces stay JSON.
    /// </summary>
    static string Packet(int version, string sha, string fire) => $$$"""
        {"schemaVersion":{{{version}}},"product":"cybeNex IFC Requirements Prototype","projectGuid":"{{{Project}}}","sourceIfcSha256":"{{{sha}}}","changes":[
        {"guid":"{{{Wall}}}","ifcClass":"IfcWall","pset":"Pset_WallCommon","property":"FireRating","before":{"present":true,"value":"EI30"},"after":"{{{fire}}}"},
        {"guid":"{{{Wall}}}","ifcClass":"IfcWall","pset":"Pset_WallCommon","property":"Width","before":{"present":true,"value":100},"after":120,"dataType":"IFCLENGTHMEASURE","unitInfo":{"label":"mm"}},
        {"guid":"{{{Door}}}","ifcClass":"IfcDoor","pset":"Pset_DoorCommon","property":"AcousticRating","before":{"present":false},"after":"R32"}]}
        """;

    /// <summary>
    /// Writes the text to a new, uniquely named .ifc file in the test folder and returns its path.
    /// </summary>
    string Write(string text) { var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ifc"); File.WriteAllText(path, text); return path; }

    // The returned copy holds the edited values and the packet, `copies` times.
    string Returned(string packet, int copies = 1)
    {
        // The packet is stored as base64 of its UTF-8 bytes, so the quotes inside the JSON never
        // meet the quote that delimits a STEP string.
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(packet));
        // Each copy becomes its own record, #30, #31 and so on. With copies = 2 the file holds two
        // packet records, and the test below expects that file to be rejected. Keep copies under
        // 10, because #39 is the number of the set itself.
        var records = string.Concat(Enumerable.Range(0, copies).Select(i => $"#{30 + i}=IFCPROPERTYSINGLEVALUE('cybeNexChangeSet',$,IFCTEXT('{text}'),$);\n"));
        // The edited values are EI60 and a width of 120., and the door set now lists #24 with R32.
        // A separate property set, #39, holds record #30.
        return Write(Ifc(Elements("EI60", "120.", "#23,#24") + records + "#39=IFCPROPERTYSET('2Set000000000000000003',$,'cybeNex_ReturnPacket',$,(#30));\n"));
    }

    [Fact]
    public void ReturnedIfcIsAcceptedWithItsChangesAndRejectedWhenItDoesNotMatch()
    {
        var original = Write(Ifc(Elements("EI30", "100.", "#23")));
        // SHA-256 of the original file's bytes, written as lowercase hex, which is the form put
        // into sourceIfcSha256 here.
        string sha; using (var hash = SHA256.Create()) sha = string.Concat(hash.ComputeHash(File.ReadAllBytes(original)).Select(b => b.ToString("x2")));
        // Here the packet's after values match the returned file and its hash matches the
        // original, so Load accepts it.
        var packet = ReturnPacket.Load(Returned(Packet(2, sha, "EI60")), original);
        // The after values come back typed: the width 120 is expected as a long, not a double, and
        // the labels as strings.
        Assert.Equal(new object[] { "EI60", 120L, "R32" }, packet.changes.Select(c => c.after));
        // The original door set lists only #23, so AcousticRating had no before value.
        Assert.False(packet.changes[2].before.present);

        // Each case must throw InvalidDataException, and its message must start with L.T of the
        // given text.
        void Rejected(string message, string returned, string originalPath) =>
            Assert.StartsWith(L.T(message), Assert.Throws<InvalidDataException>(() => ReturnPacket.Load(returned, originalPath)).Message);
        // This original holds EI45 instead of EI30, so its bytes, and therefore its hash, differ
        // from the hash in the packet.
        Rejected("To nie jest pierwotny IFC użyty przez branżystę. Hash pliku jest inny.", Returned(Packet(2, sha, "EI60")), Write(Ifc(Elements("EI45", "100.", "#23"))));
        // Two packet records in one returned file.
        Rejected("Wymagany jeden pakiet zmian z edytora cybeNex.", Returned(Packet(2, sha, "EI60"), 2), original);
        // The packet proposes EI90, but the returned file holds EI60.
        Rejected("Propozycja pakietu jest różna od wartości w zwróconym IFC", Returned(Packet(2, sha, "EI90")), original);
        // Version 1 with the Width change, which carries a dataType.
        Rejected("Typowane pole wymaga pakietu wersji 2.", Returned(Packet(1, sha, "EI60")), original);
    }

    // A BCF 3.0 package with one topic whose snippet sits at `reference`, and one topic without a snippet.
    string Bcf(string topic, string bare, string reference)
    {
        // Builds a BCF zip at a new, unique path in the test folder.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".bcf");
        // The archive is disposed before the path is returned, so the zip is complete on disk by
        // the time Load opens it.
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            // Each entry's writer is closed before the next entry is created, because a ZipArchive
            // in Create mode allows only one entry to be open at a time.
            void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
            string Markup(string guid, string snippet) => $"<Markup><Topic Guid=\"{guid}\" TopicType=\"Issue\" TopicStatus=\"Open\">{snippet}</Topic></Markup>";
            Add("bcf.version", "<Version VersionId=\"3.0\"/>");
            Add("extensions.xml", "<Extensions><TopicTypes><TopicType>Issue</TopicType></TopicTypes><TopicStatuses><TopicStatus>Open</TopicStatus></TopicStatuses><SnippetTypes><SnippetType>IFC</SnippetType></SnippetTypes></Extensions>");
            // The Reference is written as given. "snippet.ifc" names the file added next in the
            // same topic folder, while "../../snippet.ifc" climbs out of the package.
            Add(topic + "/markup.bcf", Markup(topic, $"<BimSnippet SnippetType=\"IFC\"><Reference>{reference}</Reference><ReferenceSchema>https://standards.buildingsmart.org/IFC/RELEASE/IFC4/FINAL/</ReferenceSchema></BimSnippet>"));
            // The snippet holds EI60, a width of 100 and the door set with both #23 and #24.
            // Compared with the original, only FireRating and AcousticRating therefore differ.
            Add(topic + "/snippet.ifc", Ifc(Elements("EI60", "100.", "#23,#24")));
            // The second topic has no BimSnippet, so Load warns about it instead of failing.
            Add(bare + "/markup.bcf", Markup(bare, ""));
        }
        return path;
    }

    [Fact]
    public void BcfSnippetGivesItsNewAndChangedFieldsAndWarnsOfATopicWithoutOne()
    {
        var original = Write(Ifc(Elements("EI30", "100.", "#23")));
        string topic = "6f0e7a2c-1b1d-4c5e-9a3b-2d4e5f607181", bare = "0b8c2d3e-4f50-4162-8374-95a6b7c8d9e0";
        var bcf = BcfImportSource.Load(Bcf(topic, bare, "snippet.ifc"), original);
        // Width and IsExternal are unchanged in the snippet, so only these two remain.
        Assert.Equal(new[] { "FireRating EI60 True", "AcousticRating R32 False" }, bcf.Packet.changes.Select(c => c.property + " " + c.after + " " + c.before.present));
        // The warning is the guid of the bare topic directly followed by L.T of the text.
        Assert.Equal(new[] { bare + L.T(": temat bez IFC Snippet — pominięto.") }, bcf.Warnings);
        // A Reference that leaves the package is rejected, and the whole message must match, not
        // just its start.
        Assert.Equal(L.T("Referencja wychodzi poza pakiet BCF."), Assert.Throws<InvalidDataException>(() => BcfImportSource.Load(Bcf(topic, bare, "../../snippet.ifc"), original)).Message);
    }

    [Fact]
    public void StepTextDecodesEscapesAndSkipsComments()
    {
        var parser = new StepParser(@"/* before */ IFCLABEL('It''s \X2\00E9\X0\ \S\D /* kept */') /* after */;");
        var value = parser.Value(); parser.End();
        Assert.Equal("It's é Ä /* kept */", value.Values[0].Text);
    }

    [Fact]
    public void UnitComesFromThePropertyOrTheSingleProjectDefaultAndFeetByConversion()
    {
        // Project units: mm and cm for length (ambiguous), m² for area.
        var reader = new IfcPropertyReader(Encoding.UTF8.GetBytes(Ifc(
            "#4=IFCSIUNIT(*,.LENGTHUNIT.,.CENTI.,.METRE.);\n#5=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);\n" +
            "#7=IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#6);\n#8=IFCCONVERSIONBASEDUNIT(#9,.LENGTHUNIT.,'FOOT',#7);\n#9=IFCDIMENSIONALEXPONENTS(1,0,0,0,0,0,0);\n" +
            $"#10=IFCWALL('{Wall}',$,'Wall',$,$,$,$,$);\n#11=IFCPROPERTYSINGLEVALUE('Own',$,IFCLENGTHMEASURE(1.),#4);\n#12=IFCPROPERTYSINGLEVALUE('Default',$,IFCAREAMEASURE(1.),$);\n" +
            "#13=IFCPROPERTYSINGLEVALUE('Ambiguous',$,IFCLENGTHMEASURE(1.),$);\n#14=IFCPROPERTYSINGLEVALUE('Feet',$,IFCLENGTHMEASURE(1.),#8);\n" +
            "#15=IFCPROPERTYSET('2Set000000000000000001',$,'P',$,(#11,#12,#13,#14));\n#16=IFCRELDEFINESBYPROPERTIES('3Rel000000000000000001',$,$,$,(#10),#15);\n", "#3,#4,#5")));
        // The assertions below expect Fields in the order of the set: Own, Default, Ambiguous,
        // Feet.
        var fields = reader.Objects[Wall].Fields.Values.ToList();
        // Own takes its own unit #4, cm. Default is an area with no unit, and the project has one
        // area unit, #5, so it gets m². Feet takes #8, the conversion-based unit named FOOT, as
        // ft. Units #6 and #8 are used only through #8, not assigned to the project.
        Assert.Equal(new[] { "cm", "m²", null, "ft" }, fields.Select(f => f.Unit));
        // Ambiguous has no unit of its own and the project has two length units, #3 (mm) and #4
        // (cm), so no unit is chosen and the field carries this error.
        Assert.Equal(L.T("Brak jednoznacznej jednostki projektu"), fields[2].Error);
    }

    [Fact]
    public void ValidateAcceptsOnlyValuesThatFitTheFamily()
    {
        // Types of no family (IFCDATE) let any scalar through; the row is blocked later.
        foreach (var (value, type) in new (object, string)[] { ("EI60", "IFCLABEL"), (7L, "IFCINTEGER"), (7.0, "ifcinteger"), (true, "IFCBOOLEAN"), (2.5, "IFCREAL"), (3L, "IFCLENGTHMEASURE"), ("x", "IFCDATE"), (false, "IFCDATE") })
            TypedValues.Validate(value, type);
        // These are rejected: a number for text, 7.5 and 3000000000 (beyond the 32-bit range) as
        // integers, the string "true" as a boolean, NaN as a real, a string as a volume, and a
        // JSON array even for a type of no family.
        foreach (var (value, type) in new (object, string)[] { (1L, "IFCTEXT"), (7.5, "IFCINTEGER"), (3000000000L, "IFCINTEGER"), ("true", "IFCBOOLEAN"), (double.NaN, "IFCREAL"), ("1", "IFCVOLUMEMEASURE"), (JsonDocument.Parse("[1]").RootElement, "IFCDATE") })
            Assert.Throws<InvalidDataException>(() => TypedValues.Validate(value, type));
    }
}
