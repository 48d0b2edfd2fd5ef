/*
 * Reads part definitions from a parameter tree, expands each part's rule-driven parameters into
 * flat rows and builds one table per part. TeileLesen turns the bytes into Teil objects. Tabelle
 * then calls Flach, which multiplies rows out parameter by parameter in dependency order. For
 * thread parts, Tabelle appends four thread columns looked up in the supplied thread dictionary,
 * drops repeated rows and picks filter columns with FilterBestimmen. Problems are not thrown but
 * appended as translated notes to the caller's hinweise list, so callers pass a list and read it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>
/// One part as read by TeileLesen. PrimWerte holds one dictionary per primary value: either all
/// child texts of a threadValue or a single threadName entry.
/// </summary>
class Teil
{
    public string Name, Norm, Gruppe, Untergruppe, Datei;
    public string PrimName;                   // Name des primaeren Parameters
    public string PrimTyp;                    // Typ des primaeren Parameters
    public List<Dictionary<string, string>> PrimWerte = new List<Dictionary<string, string>>();
    public List<PgParam> Params = new List<PgParam>();
}

/// <summary>
/// A parameter of a part with its rules; each rule holds conditions (driver, exact value, low and
/// high bound) and the values that it gives.
/// </summary>
class PgParam
{
    public string Name;
    public List<Regel> Regeln = new List<Regel>();
}

/// <summary>
/// One rule of a parameter: every condition in Bed must hold for a row before each text in Erg
/// becomes a candidate value. TeileLesen builds one Regel per valueSet.
/// </summary>
class Regel
{
    public List<string[]> Bed = new List<string[]>();
    public List<string> Erg = new List<string>();
}

/// <summary>
/// Result of Tabelle: Kopf has one sanitized name per kept column plus any thread columns, and each
/// Daten row holds its values in that same order.
/// </summary>
class Tabelle
{
    public List<string> Kopf;
    public List<List<object>> Daten;
    public Dictionary<string, int> Filter;    // Spaltenname -> Filterebene
    public int Gew;                            // 0 keine Gewinde-Spalten, 4 mit
}

static class Bibliothek
{
    // === Teile aus dem Parameter-Baum lesen ===
    public static List<Teil> TeileLesen(byte[] daten)
    {
        Knoten wzl = Knoten.Lesen(daten);
        List<Teil> teile = new List<Teil>();
        // A tree without a parts node yields an empty list rather than an error.
        Knoten teileknoten = wzl.Kind("parts");
        if (teileknoten == null) return teile;
        foreach (Knoten tk in teileknoten.Alle("part"))
        {
            Knoten pp = tk.Kind("primaryParameter");
            Teil t = new Teil
            {
                Name = tk.Txt("partName"),
                Norm = tk.Txt("standard"),
                Gruppe = tk.Txt("generic"),
                Untergruppe = tk.Txt("specific"),
                Datei = tk.Txt("fileName"),
                PrimName = pp.Txt("parameterName"),
                PrimTyp = pp.A("type") ?? ""
            };
            Knoten vw = pp.Kind("values");
            if (vw != null)
                foreach (Knoten v in vw.Kinder)
                {
                    // A threadValue keeps every child element by name, so Tabelle can later read
                    // threadName, threadClass and isInternal from it; any other value only
                    // supplies the thread name.
                    if (v.Name == "threadValue")
                    {
                        Dictionary<string, string> gew = new Dictionary<string, string>();
                        foreach (Knoten c in v.Kinder) gew[c.Name] = c.Text;
                        t.PrimWerte.Add(gew);
                    }
                    else
                        t.PrimWerte.Add(new Dictionary<string, string> { { "threadName", v.Text } });
                }
            Knoten ps = tk.Kind("parameters");
            if (ps != null)
                foreach (Knoten p in ps.Alle("parameter"))
                {
                    PgParam pg = new PgParam { Name = p.Txt("parameterName") };
                    Dictionary<string, Regel> regeln = new Dictionary<string, Regel>();
                    Knoten w = p.Kind("values");
                    if (w != null)
                        foreach (Knoten wv in w.Kinder)
                        {
                            // Values without a valueSet attribute share one placeholder key and so
                            // collect into a single rule; pg.Regeln keeps rules in first-seen
                            // order.
                            string key = wv.A("valueSet") ?? "\0";
                            Regel rg;
                            if (!regeln.TryGetValue(key, out rg))
                            {
                                rg = new Regel();
                                regeln[key] = rg;
                                pg.Regeln.Add(rg);
                            }
                            // Each value adds its own condition to the rule, and Flach requires
                            // all of them, so more values in one set narrow the rule rather than
                            // widen it; the value text enters the results only once.
                            rg.Bed.Add(new[] { wv.A("drivingParameter"), wv.A("drivingValue"),
                                               wv.A("drivingRangeLo"), wv.A("drivingRangeHi") });
                            if (!rg.Erg.Contains(wv.Text)) rg.Erg.Add(wv.Text);
                        }
                    t.Params.Add(pg);
                }
            teile.Add(t);
        }
        return teile;
    }

    /// <summary>
    /// A row being built by Flach; copies get their own W but share the Gew dictionary of the
    /// primary value they came from.
    /// </summary>
    class Zeile
    {
        public Dictionary<string, string> W = new Dictionary<string, string>();   // Parametername -> Wert
        public Dictionary<string, string> Gew;                                    // Gewinde
    }

    /// <summary>
    /// Returns null when there is no driver or the row has no value for it yet, which Flach treats
    /// as not met. With a low bound, the row value must parse as an invariant-culture number in the
    /// closed range; an unparsable bound or value, including a missing high bound, gives false.
    /// Example: lo 2, hi 5, value 3.5 gives true. Otherwise the exact value is compared as text via
    /// H.Str.
    /// </summary>
    static bool? Bedingung(string[] b, Zeile z)
    {
        if (b[0] == null || !z.W.ContainsKey(b[0])) return null;
        string v = z.W[b[0]];
        if (b[2] != null)
        {
            double lo, hi, gr;
            if (!double.TryParse(b[2], NumberStyles.Float, H.IC, out lo)) return false;
            if (!double.TryParse(b[3], NumberStyles.Float, H.IC, out hi)) return false;
            if (!double.TryParse(v, NumberStyles.Float, H.IC, out gr)) return false;
            return lo <= gr && gr <= hi;
        }
        return H.Str(b[1]) == H.Str(v);
    }

    static List<Zeile> Flach(Teil teil, List<string> hinweise)
    {
        string pn = teil.PrimName;
        // Starts with one row per primary value, stored under the primary name, or under the empty
        // string when that is null.
        List<Zeile> zeilen = teil.PrimWerte.Select(pv =>
        {
            Zeile z = new Zeile { Gew = pv };
            string wert; pv.TryGetValue("threadName", out wert);
            z.W[pn ?? ""] = wert;              // Primaerspalte = threadName
            return z;
        }).ToList();

        List<PgParam> offen = new List<PgParam>(teil.Params);
        // Each round resolves parameters whose drivers already exist as columns and defers the
        // rest; the round limit ends the loop even when some dependencies never resolve, and it
        // stops early once nothing is open.
        for (int runde = 0; runde <= teil.Params.Count && offen.Count > 0; runde++)
        {
            List<PgParam> spaeter = new List<PgParam>();
            foreach (PgParam p in offen)
            {
                HashSet<string> abhaengig = new HashSet<string>(
                    p.Regeln.SelectMany(r => r.Bed.Select(b => b[0])));
                // All rows carry the same keys, so checking the first row suffices; a null driver
                // never resolves. With no rows the check is skipped and the parameter passes
                // without effect.
                if (zeilen.Count > 0 && abhaengig.Any(t => t == null || !zeilen[0].W.ContainsKey(t)))
                {
                    spaeter.Add(p);
                    continue;
                }
                List<Zeile> neu = new List<Zeile>();
                foreach (Zeile z in zeilen)
                {
                    List<string> erg = new List<string>();
                    // Results of every matching rule are merged without duplicates, in rule order.
                    foreach (Regel r in p.Regeln)
                        if (r.Bed.All(b => Bedingung(b, z) == true))
                            foreach (string e in r.Erg)
                                if (!erg.Contains(e)) erg.Add(e);
                    // A row for which no rule matches is dropped and reported with its primary
                    // value.
                    if (erg.Count == 0)
                    {
                        string lv; z.W.TryGetValue(pn ?? "", out lv);
                        hinweise.Add(T.Tr("kein_wert", teil.Name, p.Name, pn, lv ?? "None"));
                        continue;
                    }
                    // Each result yields a copy of the row, so a row with two results becomes two
                    // rows; zeilen is replaced right after, letting later parameters in the same
                    // round use this column.
                    foreach (string wert in erg)
                    {
                        Zeile n = new Zeile { Gew = z.Gew, W = new Dictionary<string, string>(z.W) };
                        n.W[p.Name ?? ""] = wert;
                        neu.Add(n);
                    }
                }
                zeilen = neu;
            }
            offen = spaeter;
        }
        // Parameters still open after the last round are reported as unresolvable and get no
        // column values.
        foreach (PgParam p in offen)
            hinweise.Add(T.Tr("nicht_aufl", teil.Name, p.Name));
        return zeilen;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, replacing anything else with an
    /// underscore, and prefixes P_ when the result is empty or starts with a digit. Example: " 2
    /// mm" becomes 2_mm, then P_2_mm; null gives P_.
    /// </summary>
    public static string Spaltenname(string n)
    {
        string erg = Regex.Replace((n ?? "").Trim(), @"[^A-Za-z0-9_]", "_");
        if (erg.Length == 0 || char.IsDigit(erg[0])) erg = "P_" + erg;
        return erg;
    }

    /// <summary>
    /// Picks filter columns greedily, starting from the first name; until the combination
    /// identifies every row, it adds a later column only if that raises the count of distinct value
    /// combinations. Example: 4 rows, first column has 2 distinct values, adding the second gives
    /// 4, so it stops there. ok tells whether the result is unique per row; namen must not be
    /// empty.
    /// </summary>
    static List<string> FilterBestimmen(List<string> namen,
        List<Dictionary<string, object>> zeilen, out bool ok)
    {
        Func<List<string>, int> eindeutig = f => zeilen
            .Select(z => H.Schluessel(f.Select(n => z[n])))
            .Distinct().Count();
        List<string> filter = new List<string> { namen[0] };
        foreach (string n in namen.Skip(1))
        {
            if (eindeutig(filter) == zeilen.Count) break;
            List<string> test = new List<string>(filter) { n };
            if (eindeutig(test) > eindeutig(filter)) filter.Add(n);
        }
        ok = eindeutig(filter) == zeilen.Count;
        return filter;
    }

    // Eine Tabelle je Teil: Parameter und Gewinde gemeinsam in einer Zeile.
    public static Tabelle Tabelle(Teil teil,
        Dictionary<string, SortedDictionary<string, GewEintrag>> gewinde,
        List<string> hinweise)
    {
        // Rows come from Flach before columns are chosen, and its notes land in the same list.
        List<Zeile> zeilen = Flach(teil, hinweise);
        List<string> namen = new List<string> { teil.PrimName ?? "" };
        namen.AddRange(teil.Params.Select(p => p.Name ?? ""));
        List<string> eindeutig = new List<string>();
        // A repeated parameter name is reported and only its first occurrence becomes a column.
        foreach (string n in namen)
            if (eindeutig.Contains(n)) hinweise.Add(T.Tr("doppelt", teil.Name, n));
            else eindeutig.Add(n);
        List<string> kopf = eindeutig.Select(Spaltenname).ToList();
        bool gewindeTeil = teil.PrimTyp.EndsWith("threadParameterType");
        string erste = null;
        // The first row's isInternal decides for the whole table whether internal or external
        // thread classes are checked and how the class column is named.
        if (gewindeTeil && zeilen.Count > 0 && zeilen[0].Gew != null)
            zeilen[0].Gew.TryGetValue("isInternal", out erste);
        bool innen = gewindeTeil && erste == "true";
        if (gewindeTeil)
            kopf.AddRange(new[] { "Thread_Series", "Thread_Size", "Thread_Designation",
                                  innen ? "Thread_Internal_Class" : "Thread_External_Class" });

        List<List<object>> flach = new List<List<object>>();
        HashSet<string> gesehen = new HashSet<string>();
        List<string> fehlend = new List<string>();
        foreach (Zeile z in zeilen)
        {
            // Values follow the order of eindeutig through H.Zahl so they line up with kopf; the
            // four thread values are appended after them.
            List<object> werte = eindeutig.Select(n => { string wert; z.W.TryGetValue(n, out wert); return H.Zahl(wert); }).ToList();
            if (gewindeTeil)
            {
                string gname = null, gklasse = null;
                if (z.Gew != null) { z.Gew.TryGetValue("threadName", out gname); z.Gew.TryGetValue("threadClass", out gklasse); }
                string sg = "", groesse = "";
                SortedDictionary<string, GewEintrag> eintraege;
                // The thread is looked up by name; its first entry in sort order gives series and
                // size, and the thread class must be in that entry's internal or external set.
                if (gname != null && gewinde.TryGetValue(gname, out eintraege) && eintraege.Count > 0)
                {
                    sg = eintraege.Keys.First();
                    groesse = H.ZahlText(eintraege[sg].Size);
                    HashSet<string> gueltig = innen ? eintraege[sg].Int : eintraege[sg].Ext;
                    if (!gueltig.Contains(gklasse)) fehlend.Add(T.Tr("klasse", gname, gklasse ?? "None"));
                }
                else fehlend.Add(gname ?? "None");
                werte.Add(sg); werte.Add(groesse);
                werte.Add(gname); werte.Add(gklasse);
            }
            // Rows equal in every value, thread columns included, are kept once, so the
            // empty-value note is raised only for the first of them.
            string key = H.Schluessel(werte);
            if (gesehen.Contains(key)) continue;
            if (werte.Any(v => v == null || (v is string && (string)v == "")))
                hinweise.Add(T.Tr("leer", teil.Name, H.Str(werte[0])));
            gesehen.Add(key);
            flach.Add(werte);
        }
        // Missing threads and classes are reported once each, in ordinal order, after all rows.
        foreach (string f in fehlend.Distinct().OrderBy(x => x, StringComparer.Ordinal))
            hinweise.Add(T.Tr("gew_fehlt", teil.Name, f));

        // These dictionaries hold only the parameter columns, so thread columns never take part in
        // choosing filters.
        List<Dictionary<string, object>> liste = flach.Select(r =>
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i < eindeutig.Count; i++) d[eindeutig[i]] = r[i];
            return d;
        }).ToList();
        bool ok = true;
        // Without rows only the first column becomes a filter and ok stays true.
        List<string> filter = liste.Count > 0 ? FilterBestimmen(eindeutig, liste, out ok) : new List<string> { eindeutig[0] };
        if (!ok) hinweise.Add(T.Tr("nicht_eind", teil.Name));
        Dictionary<string, int> filterSpalten = new Dictionary<string, int>();
        // Filter levels are keyed by sanitized column name and count from 1 in the order chosen.
        for (int i = 0; i < filter.Count; i++) filterSpalten[Spaltenname(filter[i])] = i + 1;

        // Gew carries the number of appended thread columns.
        return new Tabelle { Kopf = kopf, Daten = flach,
                             Filter = filterSpalten, Gew = gewindeTeil ? 4 : 0 };
    }
}
