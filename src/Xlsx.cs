/*
 * Writes a table as a minimal one-sheet workbook and reads thread tables back. Reading follows
 * each workbook's package relationships down to its first worksheet and turns every row into a map
 * from column letter to text. GewindeLaden then groups those rows by designation and by series.
 * Reading handles shared and inline strings, while writing emits only number cells and inline
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// One thread series of a designation: its size and its internal and external classes.
/// </summary>
class GewEintrag
{
    /// <summary>
    /// Kept as object because H.Zahl keeps text that is not a number; it stays null until a row of
    /// the series gives a size.
    /// </summary>
    public object Size;
    public HashSet<string> Int = new HashSet<string>();
    public HashSet<string> Ext = new HashSet<string>();
}

/// <summary>
/// Writes a table as a one-sheet .xlsx and reads Alibre Design's thread tables.
/// </summary>
static class Xlsx
{
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>
    /// Turns a 0-based index into column letters in bijective base 26: 0 gives A, 25 gives Z, 26
    /// gives AA, and 27 runs (28-1)%26=1 for B, then (27)/26=1 for A, giving AB.
    /// </summary>
    static string Spalte(int i)
    {
        string s = "";
        for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
        return s;
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, a standalone declaration, then the element without
    /// indentation.
    /// </summary>
    static void Eintrag(ZipArchive zip, string name, XElement inhalt)
    {
        using (Stream s = zip.CreateEntry(name).Open())
        using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)))
            w.Write(new XDeclaration("1.0", "UTF-8", "yes") + "\r\n" + inhalt.ToString(SaveOptions.DisableFormatting));
    }

    // First row tab.Kopf, then tab.Daten; numbers as number cells, text as text cells, null empty.
    public static void Schreiben(string pfad, Tabelle tab)
    {
        XElement daten = new XElement(S + "sheetData");
        // The header goes first so that rows are numbered from 1 with the header as row 1.
        List<IList<object>> zeilen = new List<IList<object>> { tab.Kopf.Cast<object>().ToList() };
        zeilen.AddRange(tab.Daten);
        for (int r = 0; r < zeilen.Count; r++)
        {
            XElement zeile = new XElement(S + "row", new XAttribute("r", r + 1));
            for (int c = 0; c < zeilen[r].Count; c++)
            {
                object v = zeilen[r][c];
                // A null cell is left out, but the references of later cells still come from their
                // positions, so they keep their column letters.
                if (v == null) continue;
                string ref_ = Spalte(c) + (r + 1);
                // Any numeric type is converted to double and written in round-trip text; other
                // values become inline strings with xml:space preserve, so leading and trailing
                // blanks survive.
                zeile.Add(H.IstZahl(v)
                    ? new XElement(S + "c", new XAttribute("r", ref_), new XElement(S + "v", H.Str(Convert.ToDouble(v, H.IC))))
                    : new XElement(S + "c", new XAttribute("r", ref_), new XAttribute("t", "inlineStr"),
                        new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), H.Str(v)))));
            }
            daten.Add(zeile);
        }
        // FileMode.Create overwrites an existing file.
        using (FileStream fs = new FileStream(pfad, FileMode.Create))
        using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            Eintrag(zip, "[Content_Types].xml", new XElement(C + "Types",
                new XElement(C + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(C + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(C + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(C + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
            Eintrag(zip, "_rels/.rels", new XElement(P + "Relationships",
                new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Target", "xl/workbook.xml"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"))));
            Eintrag(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
                new XElement(S + "sheets", new XElement(S + "sheet", new XAttribute("name", "Sheet1"), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1")))));
            Eintrag(zip, "xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
                new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Target", "worksheets/sheet1.xml"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"))));
            Eintrag(zip, "xl/worksheets/sheet1.xml", new XElement(S + "worksheet", daten));
        }
    }

    /// <summary>
    /// Every .xlsx in the folder is one thread series named by its file name. Its first sheet has a
    /// header row, then rows of Designation | Size | Internal class | External class. The result
    /// maps each designation to its series.
    /// </summary>
    public static Dictionary<string, SortedDictionary<string, GewEintrag>> GewindeLaden(string ordner, Action<string> meldung)
    {
        var erg = new Dictionary<string, SortedDictionary<string, GewEintrag>>();
        // A missing folder gives an empty map without a message.
        if (!Directory.Exists(ordner)) return erg;
        foreach (string datei in Directory.GetFiles(ordner, "*.xlsx").OrderBy(x => x, StringComparer.Ordinal))
        {
            string serie = Path.GetFileNameWithoutExtension(datei);
            List<Dictionary<string, string>> zeilen;
            try { zeilen = Lesen(datei); }
            catch (Exception ex) { meldung(T.Tr("gew_datei", Path.GetFileName(datei), ex.Message)); continue; }
            // Skip(1) drops the first row present in the sheet as the header, whatever its row
            // number.
            foreach (Dictionary<string, string> z in zeilen.Skip(1))
            {
                string bez, groesse, innen, aussen;
                if (!z.TryGetValue("A", out bez) || bez == "") continue;
                z.TryGetValue("B", out groesse); z.TryGetValue("C", out innen); z.TryGetValue("D", out aussen);
                SortedDictionary<string, GewEintrag> serien;
                if (!erg.TryGetValue(bez, out serien)) erg[bez] = serien = new SortedDictionary<string, GewEintrag>(StringComparer.Ordinal);
                GewEintrag g;
                if (!serien.TryGetValue(serie, out g)) serien[serie] = g = new GewEintrag();
                // Only the first size counts. A row without a B cell gives null, so a later row
                // can still set it; an empty B cell gives empty text, which then sticks. For
                // example, B texts of 10 then 12 for the same designation and series leave Size at
                // 10.0.
                if (g.Size == null) g.Size = H.Zahl(groesse);
                if (!string.IsNullOrEmpty(innen)) g.Int.Add(innen);
                if (!string.IsNullOrEmpty(aussen)) g.Ext.Add(aussen);
            }
        }
        return erg;
    }

    // The rows of the first sheet, each as column letter -> cell text.
    static List<Dictionary<string, string>> Lesen(string datei)
    {
        Dictionary<string, byte[]> zip = H.ZipLesen(datei);
        var geteilt = new List<string>();
        byte[] b;
        // A workbook without shared strings is allowed; each si yields all its inner text, so
        // rich-text runs join into one string.
        if (zip.TryGetValue("xl/sharedStrings.xml", out b))
            geteilt.AddRange(Knoten.Lesen(b).Alle("si").Select(si => si.Text));
        // A matches local names, so this finds the r:id attribute of the first sheet; a workbook
        // without sheets throws here.
        string rid = Knoten.Lesen(zip["xl/workbook.xml"]).Kind("sheets").Alle("sheet")[0].A("id");
        string ziel = Knoten.Lesen(zip["xl/_rels/workbook.xml.rels"]).Alle("Relationship").First(x => x.A("Id") == rid).A("Target");
        // An absolute target such as /xl/worksheets/sheet1.xml loses its slash, and a relative one
        // such as worksheets/sheet1.xml gets xl/ in front; both give xl/worksheets/sheet1.xml.
        ziel = ziel.StartsWith("/") ? ziel.Substring(1) : "xl/" + ziel;
        var zeilen = new List<Dictionary<string, string>>();
        foreach (Knoten row in Knoten.Lesen(zip[ziel]).Kind("sheetData").Alle("row"))
        {
            var z = new Dictionary<string, string>();
            foreach (Knoten c in row.Alle("c"))
            {
                // C12 gives C. A cell without a reference gets the key of empty text, and a later
                // such cell in the row overwrites it.
                string spalte = new string((c.A("r") ?? "").TakeWhile(char.IsLetter).ToArray());
                string typ = c.A("t");
                string wert = (typ == "inlineStr" ? c.Txt("is") : c.Txt("v")) ?? "";
                // Other cell types, such as booleans or formula strings, keep the raw v text.
                if (typ == "s") wert = geteilt[int.Parse(wert, H.IC)];
                z[spalte] = wert;
            }
            // The row's own number is ignored, so rows missing from the file leave no gaps in the
            // list.
            zeilen.Add(z);
        }
        return zeilen;
    }
}
