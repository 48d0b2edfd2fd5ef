/*
 * Turns a library archive into a folder tree, one spreadsheet and, where possible, one linked part
 * file per part, and can resume an interrupted run. Umwandeln loads thread data, unzips the
 * archive and reads the parts from database.xml. For each part it builds a table, opens the
 * extracted part through AlibreSitzung under the target name and links it with Step.Verknuepfen,
 * which can measure values through a callback. It then writes the spreadsheet and appends a JSON
 * line to a progress file. Later runs reuse logged parts whose status and files are still valid,
 * and the run ends with a report and a notes file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Teile and Ok are part and success counts. Angehalten means stopped on memory and Abgebrochen
/// means cancelled. Fortgesetzt and Existierte describe the state before the run. Each Bericht row
/// holds eight cells.
/// </summary>
class Ergebnis
{
    public int Teile, Ok;
    public bool Angehalten, Abgebrochen;
    public string Zielordner;
    public bool Fortgesetzt, Existierte;
    public List<List<object>> Bericht = new List<List<object>>();
    public List<string> Hinweise = new List<string>();
}

static class Umwandler
{
    public const string ToolboxStandard = @"C:\ProgramData\Alibre Design\System Files\Toolbox";
    public const string GewindeOrdner = @"C:\ProgramData\Alibre Design\System Files\Threads";
    /// <summary>
    /// Threshold in MB checked against SpeicherMB after each part; public and static, so callers
    /// can change it before a run.
    /// </summary>
    public static int GrenzeMB = 8000;

    /// <summary>
    /// Every listed file must exist, and every part file must also pass Step.HatAnker; a read error
    /// counts as incomplete, and an empty list counts as complete.
    /// </summary>
    static bool Vollstaendig(List<object> dateien)
    {
        foreach (string d in dateien)
        {
            if (!File.Exists(d)) return false;
            if (d.ToLowerInvariant().EndsWith(".ad_prt"))
                try { if (!Step.HatAnker(H.DateiLesen(d))) return false; }
                catch { return false; }
        }
        return true;
    }

    public static Ergebnis Umwandeln(object root, string adlib, string ziel,
                                     Action<string> meldung, Action<int, int> fortschritt, Func<bool> abbruch)
    {
        Ergebnis e = new Ergebnis();
        var hinweise = e.Hinweise;
        var bericht = e.Bericht;

        Dictionary<string, SortedDictionary<string, GewEintrag>> gew = Xlsx.GewindeLaden(GewindeOrdner, meldung);
        meldung(T.Tr("gew_anzahl", gew.Count));

        Dictionary<string, byte[]> zip = H.ZipLesen(adlib);
        // A missing database.xml stops the run before any folder is created.
        if (!zip.ContainsKey("database.xml")) throw new Exception(T.Tr("db_fehlt"));
        List<Teil> teile = Bibliothek.TeileLesen(zip["database.xml"]);
        e.Teile = teile.Count;

        string bibname = H.Dateiname(Path.GetFileNameWithoutExtension(adlib));
        string zwerk = Path.Combine(ziel, bibname);
        e.Zielordner = zwerk;
        // The temp folder name depends only on the library name, so repeated runs share it.
        string tmp = Path.Combine(Path.GetTempPath(), "LibPilot_" + bibname);
        Directory.CreateDirectory(tmp);

        string fortsch = Path.Combine(zwerk, T.Tr("datei_fortschritt"));
        // The progress file name is localized; if the current name is absent, an existing file
        // under another listed name is used, so a run in another language still resumes.
        foreach (string v in T.D["datei_fortschritt"]) if (!File.Exists(fortsch) && File.Exists(Path.Combine(zwerk, v))) fortsch = Path.Combine(zwerk, v);
        // Both flags are read before CreateDirectory, so they describe the folder as it was before
        // this run.
        e.Fortgesetzt = File.Exists(fortsch);
        e.Existierte = Directory.Exists(zwerk);
        Directory.CreateDirectory(zwerk);

        Dictionary<string, Dictionary<string, object>> erledigt = new Dictionary<string, Dictionary<string, object>>();
        // Lines that fail to parse are skipped, and a later line for the same name replaces an
        // earlier one.
        if (File.Exists(fortsch))
            foreach (string zeil in File.ReadAllLines(fortsch, Encoding.UTF8))
            {
                try { Dictionary<string, object> x = (Dictionary<string, object>)Json.Lesen(zeil); erledigt[(string)x["name"]] = x; }
                catch { }
            }

        for (int i = 0; i < teile.Count; i++)
        {
            Teil t = teile[i];
            fortschritt(i, teile.Count);
            // Cancellation is checked before each part; parts not reached get no report row.
            if (abbruch()) { e.Abgebrochen = true; break; }
            meldung(string.Format("[{0}/{1}] {2}", i + 1, teile.Count, t.Name));

            Dictionary<string, object> x;
            // Only st_ok and st_excel entries with intact files are reused; their report row and
            // notes are copied instead of converting again.
            if (erledigt.TryGetValue(t.Name ?? "", out x) && x.ContainsKey("status")
                && ((string)x["status"] == "st_ok" || (string)x["status"] == "st_excel")
                && Vollstaendig((List<object>)x["dateien"]))
            {
                bericht.Add((List<object>)x["bericht"]);
                hinweise.AddRange(((List<object>)x["hinweise"]).Cast<string>());
                meldung(T.Tr("fertig_uebern"));
                continue;
            }

            // Start of this part's notes, used both to count them and to store them in the log.
            int hmark = hinweise.Count;
            string stat = "st_ok";
            string eingang = null;
            foreach (string[] wp in new[] { new[] { T.Tr("art_teil"), t.Name }, new[] { T.Tr("art_gruppe"), t.Gruppe }, new[] { T.Tr("art_untergruppe"), t.Untergruppe } })
            {
                string h = H.NamePruefen(wp[1], wp[0], t.Name ?? "");
                if (h != null) hinweise.Add(h);
            }
            try
            {
                Tabelle tab = Bibliothek.Tabelle(t, gew, hinweise);
                string ord = Path.Combine(zwerk, H.Dateiname(t.Gruppe), H.Dateiname(t.Untergruppe));
                Directory.CreateDirectory(ord);
                string name = H.Dateiname(t.Name);

                byte[] blob;
                // Without a file blob only the spreadsheet is produced, with status st_excel.
                if (t.Datei == null || !zip.TryGetValue(t.Datei, out blob))
                {
                    hinweise.Add(T.Tr("datei_fehlt", t.Name, t.Datei));
                    stat = "st_excel";
                }
                else
                {
                    // The index keeps temp names distinct, for example part 7 becomes
                    // q0007.AD_PRT.
                    eingang = Path.Combine(tmp, string.Format("q{0:0000}.AD_PRT", i));
                    File.WriteAllBytes(eingang, blob);
                    string datei = Path.Combine(ord, name + ".AD_PRT");
                    // Removing an old copy first lets the session's SaveAs create the target file
                    // anew.
                    if (File.Exists(datei)) File.Delete(datei);

                    byte[] neu = null;
                    using (AlibreSitzung s = new AlibreSitzung(root, eingang, ord, name))
                    {
                        string tname = t.Name;
                        // A row that fails to compute adds a note and yields an empty result, so
                        // the remaining rows are still measured; the feature errors collected by
                        // the session are then added as notes.
                        MessFn mess = (tab_, namen, hinw) =>
                        {
                            meldung(T.Tr("misst", string.Join(", ", namen)));
                            var gemessen = Step.MessenAuswahl(tab_, zeile =>
                            {
                                try { return s.Rechne(tab_.Kopf, zeile, namen); }
                                catch (Exception ex) { hinw.Add(T.Tr("mess_fehl", tname, H.Str(zeile[0]), ex.Message)); return new Dictionary<string, double>(); }
                            });
                            foreach (KeyValuePair<string, List<string>> f in s.Fehler)
                                hinw.Add(T.Tr("mess_feature", tname, f.Key, string.Join(", ", f.Value)));
                            return gemessen;
                        };
                        // The file read here is the copy the session saved in its constructor; a
                        // linking error sets st_unlinked but still lets the spreadsheet be
                        // written.
                        try { neu = Step.Verknuepfen(H.DateiLesen(datei), tab, name + ".xlsx", hinweise, t.Name, t, mess); }
                        catch (Exception ex) { hinweise.Add(T.Tr("nicht_verkn", t.Name, ex.Message)); stat = "st_unlinked"; }
                    }
                    // The new bytes are written after the using block, once Dispose has closed the
                    // document.
                    if (neu != null) File.WriteAllBytes(datei, neu);
                    try { File.Delete(eingang); } catch { }
                }
                Xlsx.Schreiben(Path.Combine(ord, name + ".xlsx"), tab);
                // Filter keys in the order of their values, joined with the > separator in the
                // report.
                IEnumerable<string> auswahl = tab.Filter.OrderBy(kv => kv.Value).Select(kv => kv.Key);
                // Columns: name, norm, group, subgroup, row count, filter order, status text and
                // the number of notes for this part. Counts are long, so the report writes them as
                // plain numbers.
                bericht.Add(new List<object> { t.Name, t.Norm, t.Gruppe, t.Untergruppe, (long)tab.Daten.Count,
                                               string.Join(" > ", auswahl), T.Tr(stat), (long)(hinweise.Count - hmark) });
                var gemacht = new List<object> { Path.Combine(ord, name + ".xlsx") };
                // Only a linked part lists its part file for the later completeness check.
                if (stat == "st_ok") gemacht.Add(Path.Combine(ord, name + ".AD_PRT"));
                try
                {
                    var eintrag = new Dictionary<string, object> {
                        { "name", t.Name }, { "status", stat }, { "bericht", bericht[bericht.Count - 1] },
                        { "hinweise", hinweise.Skip(hmark).Cast<object>().ToList() },
                        { "dateien", gemacht } };
                    // ASCII is enough because Json.Schreiben escapes all other characters; a
                    // failed append is only reported and does not fail the part.
                    File.AppendAllText(fortsch, Json.Schreiben(eintrag) + "\r\n", Encoding.ASCII);
                }
                catch (Exception ex) { meldung("    " + T.Tr("datei_fortschritt") + ": " + ex.Message); }

                int mb = AX.SpeicherMB();
                meldung(T.Tr("speicher", mb));
                // The stop happens only when parts remain, after this part has been logged, so a
                // resumed run continues with the next one.
                if (mb > GrenzeMB && i + 1 < teile.Count)
                {
                    e.Angehalten = true;
                    hinweise.Add(T.Tr("angehalten", i + 1, teile.Count, mb, GrenzeMB));
                    meldung(hinweise[hinweise.Count - 1]);
                    break;
                }
            }
            catch (Exception ex)
            {
                hinweise.Add(T.Tr("uebersprungen", t.Name, ex.Message));
                // The input copy is deleted here too when the session or a step has thrown.
                if (eingang != null) try { File.Delete(eingang); } catch { }
                // Error row with zero rows, status st_error and one note.
                bericht.Add(new List<object> { t.Name, t.Norm, t.Gruppe, t.Untergruppe, 0L, "", T.Tr("st_error"), 1L });
            }
        }
        fortschritt(teile.Count, teile.Count);
        // A non-recursive delete removes only an empty folder; any error is ignored.
        try { Directory.Delete(tmp, false); } catch { }

        var zeilen = new List<List<object>> { T.Tr("kopf").Split(';').Cast<object>().ToList() };
        zeilen.AddRange(bericht);
        // Every cell is quoted with inner quotes doubled, and long values are formatted with H.IC.
        string txt = string.Join("\r\n", zeilen.Select(r => string.Join(";", r.Select(v =>
            "\"" + (v is long ? ((long)v).ToString(H.IC) : H.Str(v)).Replace("\"", "\"\"") + "\""))));
        File.WriteAllText(Path.Combine(zwerk, T.Tr("datei_bericht")), txt, new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(zwerk, T.Tr("datei_hinweise")),
            hinweise.Count > 0 ? string.Join("\r\n", hinweise) : T.Tr("keine_hinweise"), new UTF8Encoding(true));

        // Counts rows whose status cell matches any translation of st_ok, so reused rows written
        // in another language still count.
        e.Ok = bericht.Count(b => T.D["st_ok"].Contains(H.Str(b[6])));
        return e;
    }
}
