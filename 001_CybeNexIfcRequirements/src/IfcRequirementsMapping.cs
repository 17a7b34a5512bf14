/*
 * Reads ISO 10303-21 (STEP) text, the format of IFC files, and holds the results. Statements
 * splits raw text into semicolon-terminated statements. Value reads one nested value from the
 * cursor, and End checks that nothing but an optional semicolon follows. Decode unescapes strings
 * by the STEP directives for code pages, 8-bit bytes and Unicode. The cursor is the parser's only
 * state, so one instance reads its text once from the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeNex.IfcRequirements {
sealed class StepParser {
    readonly string text; int cursor;
    public StepParser(string source) { text = source; }
    void Space() { while (cursor < text.Length) {
        if (char.IsWhiteSpace(text[cursor])) cursor++;
        else if (cursor + 1 < text.Length && text[cursor] == '/' && text[cursor + 1] == '*') { int end = text.IndexOf("*/", cursor + 2, StringComparison.Ordinal); if (end < 0) throw new InvalidDataException("Niedomknięty komentarz STEP."); cursor = end + 2; }
        else break; } }
    /// <summary>
    /// Each statement keeps its semicolon, and whitespace outside strings is dropped, so "#1 = X ;"
    /// becomes "#1=X;". A semicolon inside a quoted string does not end a statement.
    /// </summary>
    public List<string> Statements() {
        var result = new List<string>(); var cur = new StringBuilder(); bool quote = false;
        while (cursor < text.Length) {
            if (!quote) { Space(); if (cursor >= text.Length) break; }
            char ch = text[cursor++]; cur.Append(ch);
            // A doubled quote is an escaped quote inside a string: both characters are kept and
            // the string stays open.
            if (ch == '\'') { if (quote && cursor < text.Length && text[cursor] == '\'') cur.Append(text[cursor++]); else quote = !quote; }
            if (ch == ';' && !quote) { result.Add(cur.ToString()); cur.Clear(); } }
        // Trailing text with no semicolon, or an open string, throws instead of being dropped.
        if (quote || cur.Length != 0) throw new InvalidDataException("Niedomknięty zapis STEP.");
        return result;
    }
    /// <summary>
    /// Depth 64 bounds recursion on nested lists. A value is a quoted string, a parenthesised list,
    /// or a token optionally followed by a list, as in IFCLABEL('x').
    /// </summary>
    public StepValue Value(int depth = 0) {
        if (depth > 64) throw new InvalidDataException("Zbyt głęboka struktura STEP."); Space();
        if (cursor >= text.Length) throw new InvalidDataException("Niekompletna wartość STEP.");
        if (text[cursor] == '\'') { cursor++; var raw = new StringBuilder(); bool ok = false; while (cursor < text.Length) { char ch = text[cursor++]; if (ch == '\'') { if (cursor < text.Length && text[cursor] == '\'') { cursor++; raw.Append('\''); } else { ok = true; break; } } else raw.Append(ch); } if (!ok) throw new InvalidDataException("Niedomknięty tekst STEP."); return new StepValue { Text = Decode(raw.ToString()) }; }
        if (text[cursor] == '(') { cursor++; return new StepValue { Values = List(depth + 1) }; }
        // A token runs to whitespace or one of "(),;", so '#12', '$', '.T.' and '3.5' all read as
        // tokens.
        int st = cursor; while (cursor < text.Length && !char.IsWhiteSpace(text[cursor]) && "(),;".IndexOf(text[cursor]) < 0) cursor++;
        if (cursor == st) throw new InvalidDataException("Nieprawidłowy token STEP.");
        string token = text.Substring(st, cursor - st).ToUpperInvariant(); Space();
        if (cursor < text.Length && text[cursor] == '(') { cursor++; return new StepValue { Token = token, Values = List(depth + 1) }; }
        return new StepValue { Token = token };
    }
    /// <summary>
    /// "()" gives an empty list. Otherwise values are separated by commas up to ')', and any other
    /// separator throws.
    /// </summary>
    List<StepValue> List(int depth) { var values = new List<StepValue>(); Space(); if (cursor < text.Length && text[cursor] == ')') { cursor++; return values; }
        while (true) { values.Add(Value(depth)); Space(); if (cursor >= text.Length) throw new InvalidDataException("Niekompletna lista STEP."); if (text[cursor] == ')') { cursor++; return values; } if (text[cursor++] != ',') throw new InvalidDataException("Nieprawidłowa lista STEP."); }
    }
    public void End() { Space(); if (cursor < text.Length && text[cursor] == ';') cursor++; Space(); if (cursor != text.Length) throw new InvalidDataException("Dodatkowe tokeny STEP."); }
    /// <summary>
    /// Only backslash sequences are interpreted. The code page starts at 1, which is ISO-8859-1
    /// (Windows code page 28591).
    /// </summary>
    static string Decode(string raw) {
        var result = new StringBuilder(); int codePage = 1;
        for (int i = 0; i < raw.Length; i++) {
            if (raw[i] != '\\') { result.Append(raw[i]); continue; }
            // A doubled backslash gives one backslash.
            if (i + 1 < raw.Length && raw[i + 1] == '\\') { result.Append('\\'); i++; }
            else if (i + 3 < raw.Length && raw[i + 1] == 'P' && raw[i + 3] == '\\' && raw[i + 2] >= 'A' && raw[i + 2] <= 'I') { codePage = raw[i + 2] - 'A' + 1; i += 3; }
            else if (i + 3 < raw.Length && raw.Substring(i, 3) == "\\S\\") { result.Append(Encoding.GetEncoding(28590 + codePage).GetString(new[] { checked((byte)(raw[i + 3] + 128)) })); i += 3; }
            else if (i + 4 < raw.Length && raw.Substring(i, 3) == "\\X\\") { result.Append(Encoding.GetEncoding(28590 + codePage).GetString(new[] { byte.Parse(raw.Substring(i + 3, 2), NumberStyles.HexNumber) })); i += 4; }
            else if (i + 3 < raw.Length && (raw.Substring(i, 4) == "\\X2\\" || raw.Substring(i, 4) == "\\X4\\")) {
                // \X2\ carries 4 hex digits per UTF-16 unit and \X4\ carries 8 per code point, up
                // to \X0\. A payload whose length is not a multiple of the step throws.
                int step = raw[i + 2] == '2' ? 4 : 8; int end = raw.IndexOf("\\X0\\", i + 4, StringComparison.Ordinal);
                if (end < 0 || (end - i - 4) % step != 0) throw new InvalidDataException("Nieprawidłowe Unicode STEP.");
                for (int p = i + 4; p < end; p += step) { int cp = int.Parse(raw.Substring(p, step), NumberStyles.HexNumber); result.Append(step == 4 ? ((char)cp).ToString() : char.ConvertFromUtf32(cp)); }
                // Jumps to the final backslash of \X0\; the loop's i++ moves past it.
                i = end + 3;
            } else throw new InvalidDataException("Nieobsługiwane kodowanie tekstu STEP.");
        }
        return result.ToString();
    }
}
/// <summary>
/// Holds one property value with its IFC type name, unit and any error text.
/// </summary>
sealed class IfcScalar { public string Type, Unit, Error; public object Value; }
sealed class IfcObjectProperties { public string Guid, Name, Class; public readonly Dictionary<string, IfcScalar> Fields = new Dictionary<string, IfcScalar>(); public readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>(); }
/// <summary>
/// One STEP value: a decoded string (Text), a bare or type token (Token, upper-cased), or a list,
/// which a typed value such as IFCLABEL('x') has beside its token.
/// </summary>
sealed class StepValue { public string Text, Token; public List<StepValue> Values;
    /// <summary>
    /// A $ token is an unset argument.
    /// </summary>
    public bool Missing => Token == "$";
    // 0 is never a valid id, so it stands for "not a reference" and Get and Refs reject it.
    public int Reference => Token != null && Token.StartsWith("#", StringComparison.Ordinal) && int.TryParse(Token.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0; }
/// <summary>
/// One "#id=TYPE(args)" record.
/// </summary>
sealed class StepEntity { public int Id; public string Type; public List<StepValue> Args;
    // A record shorter than the schema (or with no arguments) reads its absent trailing arguments as $.
    public StepValue At(int index) => index < Args.Count ? Args[index] : new StepValue { Token = "$" }; }
}
