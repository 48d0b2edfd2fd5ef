/*
 * Builds and reads files for tests. Teil wraps STEP entities in a minimal compound part file, Step
 * reads the STEP_DATA text back through Cfb.Lesen, and Zeilen takes the cell texts from a sheet
 * written by Xlsx.Schreiben.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using OpenMcdf;

static class Hilfen
{
    // A part file: a compound file whose STEP_DATA holds the given entities.
    public static byte[] Teil(string entitaeten, string version = "29")
    {
        // The version ends up as PRODUCTVERSION 29.0 in SCHEMAVERSION by default; a lower value
        // gives a file that T's format text calls too old.
        string step = "ISO-10303-21;\r\nHEADER;\r\nFILE_SCHEMA(('x'));\r\nSCHEMAVERSION('PRODUCTVERSION " + version
            + ".0');\r\nENDSEC;\r\nDATA;\r\n" + entitaeten + "\r\nENDSEC;\r\nEND-ISO-10303-21;\r\n";
        byte[] b = H.Latin1.GetBytes(step);
        using (MemoryStream ms = new MemoryStream())
        {
            using (RootStorage root = RootStorage.Create(ms, Version.V3, StorageModeFlags.LeaveOpen))
            using (CfbStream s = root.CreateStream("STEP_DATA"))
                s.Write(b, 0, b.Length);
            return ms.ToArray();
        }
    }

    public static string Step(string datei)
    {
        byte[] original;
        return H.Latin1.GetString(Cfb.Lesen(File.ReadAllBytes(datei), out original).Single(s => s.Name == "STEP_DATA").Daten);
    }

    // The rows of an .xlsx written by Xlsx.Schreiben, each cell as its text.
    public static List<List<string>> Zeilen(string datei)
    {
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using (ZipArchive zip = ZipFile.OpenRead(datei))
        using (Stream st = zip.GetEntry("xl/worksheets/sheet1.xml").Open())
            return XDocument.Load(st).Descendants(s + "row")
                .Select(r => r.Elements(s + "c").Select(c => c.Value).ToList()).ToList();
    }
}
