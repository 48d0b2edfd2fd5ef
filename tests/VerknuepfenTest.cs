using System;
using System.Collections.Generic;
using System.IO;
using OpenMcdf;
using Xunit;

public class VerknuepfenTest
{
    // A compound file whose STEP_DATA holds the given entities.
    static byte[] Teil(string entitaeten, string version = "29")
    {
        string step = "ISO-10303-21;\r\nHEADER;\r\nFILE_SCHEMA(('x'));\r\nSCHEMAVERSION('PRODUCTVERSION " + version
            + ".0');\r\nENDSEC;\r\nDATA;\r\n" + entitaeten + "\r\nENDSEC;\r\nEND-ISO-10303-21;\r\n";
        byte[] b = H.Latin1.GetBytes(step);
        using (MemoryStream ms = new MemoryStream())
        {
            using (RootStorage root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            using (CfbStream s = root.CreateStream("STEP_DATA"))
                s.Write(b, 0, b.Length);
            return ms.ToArray();
        }
    }

    static string Fehler(byte[] teil)
    {
        T.Sprache = "de";
        var tab = new Tabelle
        {
            Kopf = new List<string> { "D" },
            Daten = new List<List<object>> { new List<object> { 10.0 } },
            Filter = new Dictionary<string, int> { { "D", 1 } }
        };
        return Assert.ThrowsAny<Exception>(() =>
            Step.Verknuepfen(teil, tab, "T.xlsx", new List<string>(), "T", null, null)).Message;
    }

    [Fact]
    public void VerweigertVerknuepftesAltesUndTeilOhneDesignpart()
    {
        Assert.Equal(T.Tr("bereits"), Fehler(Teil("#1=SPREADSHEETANCHOR('a.xlsx',0,(#2),$,$);")));
        Assert.Equal(T.Tr("format"), Fehler(Teil("#1=FOO(1);", "28")));
        Assert.Equal(T.Tr("designpart"), Fehler(Teil("#1=FOO(1);")));
    }
}
