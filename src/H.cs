using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Small helpers for numbers, texts, keys and files.
/// </summary>
static class H
{
    public static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    public static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    /// <summary>
    /// null gives "", a double its round-trip invariant text (10.0 gives "10"), anything else its
    /// invariant text.
    /// </summary>
    public static string Str(object o)
    {
        if (o == null) return "";
        if (o is double d) return d.ToString("R", IC);
        return Convert.ToString(o, IC);
    }

    /// <summary>
    /// A table cell: a double where the text parses as an invariant number, else the text.
    /// </summary>
    public static object Zahl(string s)
    {
        if (s == null) return null;
        double d;
        if (double.TryParse(s, NumberStyles.Float, IC, out d)) return d;
        return s;
    }

    public static bool IstZahl(object o)
    {
        return o is double || o is float || o is int || o is long || o is decimal;
    }

    /// <summary>
    /// A number as short invariant text for showing (0.25 gives "0.25"); other values as Str.
    /// </summary>
    public static string ZahlText(object o)
    {
        return IstZahl(o) ? Convert.ToDouble(o, IC).ToString("G15", IC) : Str(o);
    }

    /// <summary>
    /// One text key for a value or a sequence of values.
    /// </summary>
    public static string Schluessel(object o)
    {
        return Json.Schreiben(o);
    }

    /// <summary>
    /// Reads a file also while another program holds it open.
    /// </summary>
    public static byte[] DateiLesen(string pfad)
    {
        using (FileStream fs = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (MemoryStream ms = new MemoryStream())
        {
            fs.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Each entry's full name and its bytes.
    /// </summary>
    public static Dictionary<string, byte[]> ZipLesen(string pfad)
    {
        Dictionary<string, byte[]> erg = new Dictionary<string, byte[]>();
        using (ZipArchive zip = new ZipArchive(new MemoryStream(DateiLesen(pfad)), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry e in zip.Entries)
                using (Stream s = e.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    erg[e.FullName] = ms.ToArray();
                }
        return erg;
    }

    /// <summary>
    /// A Windows-safe file or folder name: \ / : * ? " &lt; &gt; | and control characters become _,
    /// an empty name gives _.
    /// </summary>
    public static string Dateiname(string n)
    {
        string erg = new string((n ?? "").Select(c => c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
        return erg.Length == 0 ? "_" : erg;
    }

    /// <summary>
    /// A note when Dateiname has to change the name, else null.
    /// </summary>
    public static string NamePruefen(string name, string art, string teil)
    {
        string d = Dateiname(name);
        return d == name ? null : T.Tr("name_geaendert", art, name ?? "", teil, d);
    }
}
