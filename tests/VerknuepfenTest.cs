using System;
using System.Collections.Generic;
using Xunit;

public class VerknuepfenTest
{
    /// <summary>
    /// Runs Step.Verknuepfen on a one-column table and returns the message of the exception it must
    /// throw.
    /// </summary>
    static string Fehler(byte[] teil)
    {
        // Set before the call so the thrown message and the expected T.Tr text use the same
        // language.
        T.Sprache = "de";
        var tab = new Tabelle
        {
            Kopf = new List<string> { "D" },
            Daten = new List<List<object>> { new List<object> { 10.0 } },
            Filter = new Dictionary<string, int> { { "D", 1 } }
        };
        // ThrowsAny accepts any exception type, so only the message tells the three cases apart.
        return Assert.ThrowsAny<Exception>(() =>
            Step.Verknuepfen(teil, tab, "T.xlsx", new List<string>(), "T", null, null)).Message;
    }

    [Fact]
    public void VerweigertVerknuepftesAltesUndTeilOhneDesignpart()
    {
        Assert.Equal(T.Tr("bereits"), Fehler(Hilfen.Teil("#1=SPREADSHEETANCHOR('a.xlsx',0,(#2),$,$);")));
        Assert.Equal(T.Tr("format"), Fehler(Hilfen.Teil("#1=FOO(1);", "28")));
        Assert.Equal(T.Tr("designpart"), Fehler(Hilfen.Teil("#1=FOO(1);")));
    }
}
