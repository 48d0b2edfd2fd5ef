/*
 * Links a parameter table to the STEP text in a file's STEP_DATA stream by editing that text with
 * regular expressions and top-level field splitting. Verknuepfen sets the order of work.
 * MasseErsetzen may first add measured columns to the table and new parameters to the text. Then
 * one column entity per header and an anchor are appended, DESIGNPART is pointed at the anchor,
 * and GewindeAnTabelle attaches thread data to that anchor last. New entities take numbers above
 * the highest existing one, go just before the last ENDSEC;, and problems that don't stop the run
 * are collected as hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// STEP-Daten mit einer Parametertabelle verknuepfen: jede Tabellenspalte wird
// ueber eine SPREADSHEETCOLUMNDATA-Entitaet mit einer Spalte der eingebetteten
// XLSX-Datei verknuepft.
static class Step
{
    // --- kleine Helfer -------------------------------------------

    // Zerlegt die Argumentliste einer STEP-Entitaet an den Top-Level-Kommas.
    public static List<string> Felder(string args)
    {
        List<string> f = new List<string>();
        // Depth counts parentheses outside quotes, so a comma inside a nested list stays in its
        // field; e.g. "1,(#2,#3),'a,b'" yields three fields.
        int tiefe = 0;
        bool inQ = false;
        StringBuilder akt = new StringBuilder();
        foreach (char ch in args)
        {
            // A doubled quote inside a literal toggles twice and so leaves the quote state
            // unchanged.
            if (ch == '\'') inQ = !inQ;
            if (!inQ)
            {
                if (ch == '(') tiefe++;
                else if (ch == ')') tiefe--;
                else if (ch == ',' && tiefe == 0) { f.Add(akt.ToString()); akt.Clear(); continue; }
            }
            // Fields keep their surrounding whitespace; callers trim where they compare.
            akt.Append(ch);
        }
        // The text after the last top-level comma becomes the final field, so an empty argument
        // list still gives one empty field.
        f.Add(akt.ToString());
        return f;
    }

    // STEP-String-Literal; eingebettete Pfade brauchen doppelte Rueckwaerts-
    // schraegstriche UND verdoppelte Hochkommas (STEP-Zeichenkettenregeln).
    public static string Text(object s)
    {
        return "'" + H.Str(s).Replace("\\", "\\\\").Replace("'", "''") + "'";
    }

    private static int MaxNr(string d)
    {
        // Scans every "#n=" definition and returns the largest n; callers add one to get a free
        // entity number.
        return Regex.Matches(d, @"#(\d+)=").Cast<Match>().Max(mt => int.Parse(mt.Groups[1].Value));
    }

    private static string ErsetzeEintrag(string d, int nr, Func<List<string>, List<string>> fn)
    {
        // The lazy match ends at the first ");" after the entity header, so group 2 holds the
        // fields and the text around the entity stays untouched.
        Match m = Regex.Match(d, @"(#" + nr + @"=[A-Z_]+\()(.*?)(\);)", RegexOptions.Singleline);
        List<string> f = fn(Felder(m.Groups[2].Value));
        // Rebuilds the entity from the edited field list joined by commas, keeping its header and
        // terminator.
        return d.Substring(0, m.Index) + m.Groups[1].Value
            + string.Join(",", f) + m.Groups[3].Value + d.Substring(m.Index + m.Length);
    }

    // --- Gewindeanker --------------------------------------------

    // Gewindeangaben an den Tabellenanker haengen: ueber eine kosmetische
    // Aussengewinde-Operation oder eine Gewindebohrung; sonst Hinweis.
    private static string GewindeAnTabelle(string d, string serie, List<string> hinweise, string teilname)
    {
        // Only the first anchor is used; without one the text is returned unchanged.
        Match anker = Regex.Match(d, @"#(\d+)=SPREADSHEETANCHOR\(");
        if (!anker.Success) return d;
        int ankerNr = int.Parse(anker.Groups[1].Value);
        // The cloned TAPPEDTHREAD receives this number, which both branches then write into the
        // anchor.
        int nr = MaxNr(d) + 1;
        string gross = serie.ToUpperInvariant();
        // Inch units are chosen when the series starts with ANSI or contains the separate word UN,
        // e.g. "8 UN" gives In, while "ISO Metric" gives mm.
        string einheit = (gross.StartsWith("ANSI")
                          || gross.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Contains("UN")) ? "In" : "mm";
        Func<string, string> gewEntity = tref =>
        {
            // Clones the referenced TAPPEDTHREAD with trimmed fields, putting the series in field
            // 12 and the unit in field 13; it reads d when called, and both calls happen before d
            // is edited.
            Match t = Regex.Match(d, @"#" + tref + @"=TAPPEDTHREAD\((.*?)\);", RegexOptions.Singleline);
            List<string> f = Felder(t.Groups[1].Value);
            f[12] = Text(serie); f[13] = Text(einheit);
            return "#" + nr + "=TAPPEDTHREAD(" + string.Join(",", Array.ConvertAll(f.ToArray(), x => x.Trim())) + ");";
        };
        string extra;
        var direkt = new List<string[]>();
        foreach (Match mt in Regex.Matches(d, @"#(\d+)=EXTERNALCOSMETICTHREADOPERATION\((.*?)\);", RegexOptions.Singleline))
            direkt.Add(new[] { mt.Groups[1].Value, mt.Groups[2].Value });
        if (direkt.Count > 0)
        {
            // Field 7 of the first cosmetic thread operation names the thread to clone.
            extra = gewEntity(Felder(direkt[0][1])[7].Trim().TrimStart('#'));
            foreach (var e in direkt)
                d = ErsetzeEintrag(d, int.Parse(e[0]), f => { f[9] = f[9].Replace(".F.", ".T."); return f; });
            // The cosmetic branch stores the new thread reference in field 4 of the anchor.
            d = ErsetzeEintrag(d, ankerNr, f => { f[4] = "#" + nr; return f; });
        }
        else
        {
            var loecher = new List<string[]>();   // [lochEntity, tappedRef]
            foreach (Match mt in Regex.Matches(d, @"#(\d+)=SIMPLEHOLE\((.*?)\);", RegexOptions.Singleline))
            {
                // Field 3 of a hole refers to its thread, and only holes whose reference is a
                // TAPPEDTHREAD are kept.
                string tref = Felder(mt.Groups[2].Value)[3].Trim().TrimStart('#');
                if (Regex.IsMatch(d, @"#" + tref + @"=TAPPEDTHREAD\("))
                    loecher.Add(new[] { mt.Groups[1].Value, tref });
            }
            if (loecher.Count == 0)
            {
                // Neither cosmetic threads nor tapped holes exist, so a hint is recorded and the
                // text stays unchanged.
                hinweise.Add(T.Tr("kein_gew_feat", teilname));
                return d;
            }
            extra = gewEntity(loecher[0][1]);
            var refs = new HashSet<string>();
            foreach (var x in loecher) refs.Add(x[0]);
            // Hole operations whose field 3 names one of the tapped holes get field 6 switched
            // from .F. to .T.
            foreach (Match mt in Regex.Matches(d, @"#(\d+)=HOLEOPERATION\((.*?)\);", RegexOptions.Singleline))
                if (refs.Contains(Felder(mt.Groups[2].Value)[3].Trim().TrimStart('#')))
                    d = ErsetzeEintrag(d, int.Parse(mt.Groups[1].Value), f => { f[6] = f[6].Replace(".F.", ".T."); return f; });
            // The hole branch stores the new thread reference in field 3 of the anchor, not field
            // 4.
            d = ErsetzeEintrag(d, ankerNr, f => { f[3] = "#" + nr; return f; });
        }
        int p = d.LastIndexOf("ENDSEC;", StringComparison.Ordinal);
        // The cloned thread goes before the last ENDSEC; so it lands in the final section.
        return d.Substring(0, p) + extra + "\r\n" + d.Substring(p);
    }

    // --- Gemessene Masse (STEP -> Tabelle) -----------------------
    private static Dictionary<string, Gm> GemesseneMasse(string d)
    {
        // die LETZTE Zuweisung je Name gewinnt, Werte x 10
        var roh = new List<Tuple<string, int, string, List<string>>>();
        // Matches come in text order, so the winning assignment is the entity that appears latest
        // in the text.
        foreach (Match mt in Regex.Matches(d, @"#(\d+)=(DOUBLEPARAMETER|ANGLEPARAMETER)\((.*?)\);", RegexOptions.Singleline))
        {
            List<string> f = Felder(mt.Groups[3].Value);
            roh.Add(Tuple.Create(f[0].Trim().Trim('\''), int.Parse(mt.Groups[1].Value), mt.Groups[2].Value, f));
        }
        var letzte = new Dictionary<string, Tuple<string, int, string, List<string>>>();
        var reihenf = new List<string>();
        foreach (var x in roh)
        {
            // reihenf keeps each name at the place where it first appears, while letzte is
            // overwritten.
            if (!letzte.ContainsKey(x.Item1)) reihenf.Add(x.Item1);
            letzte[x.Item1] = x;
        }
        var ergebnis = new Dictionary<string, Gm>();
        foreach (string name in reihenf)
        {
            Tuple<string, int, string, List<string>> a = letzte[name];
            // Only parameters whose field 8 is .T. count as measured.
            if (a.Item4[8].Trim() != ".T.") continue;
            // wird der Name im Feld 6 eines Parameters referenziert?
            foreach (string n in reihenf)
            {
                List<string> f = letzte[n].Item4;
                string label = f[6].Trim().Trim('\'');
                // The name must occur as a whole word, case-insensitive, in field 6 of some
                // parameter, which may be the parameter itself.
                if (!Regex.IsMatch(label, @"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase)) continue;
                // Angle parameters get no Wert, and MasseErsetzen later reports them instead of
                // linking them.
                if (a.Item3 != "DOUBLEPARAMETER")
                    ergebnis[name] = new Gm { Nr = a.Item2, F = a.Item4 };
                else
                {
                    double wm;
                    // Field 11 holds the value; e.g. 0.8376 becomes Wert 8.376, and an unparseable
                    // value leaves Wert null, as for angles.
                    if (double.TryParse(a.Item4[11].Trim(), System.Globalization.NumberStyles.Float, H.IC, out wm))
                        ergebnis[name] = new Gm { Nr = a.Item2, F = a.Item4, Wert = wm * 10 };
                    else
                        ergebnis[name] = new Gm { Nr = a.Item2, F = a.Item4 };
                }
                break;
            }
        }
        return ergebnis;
    }

    private static string Real(double v)
    {
        // "R" gives round-trip text; a whole number such as 3 gets ".0" appended so it reads as a
        // real, while 1E-05 is left as it is.
        string s = v.ToString("R", H.IC);
        if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) s += ".0";
        return s;
    }

    private static string MasseErsetzen(string d, Tabelle tab, Teil teil, MessFn messen,
                                        List<string> hinweise, string teilname)
    {
        // Only names found by GemesseneMasse can become M_ columns; with none, the text is
        // returned as it is.
        var gm = GemesseneMasse(d);
        if (gm.Count == 0) return d;

        // standardmaessige Gewindegroessen als Tabellenwert
        Dictionary<string, string> passend = null;
        // The first TAPPEDTHREAD's name selects the entry of teil.PrimWerte with the same
        // threadName, whose sizes become the match candidates.
        Match gewinde = Regex.Match(d, @"=TAPPEDTHREAD\('([^']*)'");
        if (gewinde.Success && teil != null)
            foreach (var gg in teil.PrimWerte)
            {
                string n;
                gg.TryGetValue("threadName", out n);
                if (n == gewinde.Groups[1].Value) { passend = gg; break; }
            }
        var zuordnung = new Dictionary<string, string>();
        var offen = new List<string>();
        // Ordinal name order keeps hints and columns independent of the order in the text.
        foreach (string name in gm.Keys.OrderBy(x => x, StringComparer.Ordinal))
        {
            double? wert = gm[name].Wert;
            if (wert == null) { hinweise.Add(T.Tr("winkel", teilname, name)); continue; }
            string passt = null;
            if (passend != null)
                foreach (string wn in GewindeWerte)
                {
                    string sv;
                    double v;
                    // A measured value matches a size if the two differ by less than 1.5e-3; e.g.
                    // 8.376 against a minorDiameter of 8.3765 matches, and the first size in
                    // GewindeWerte order wins.
                    if (passend.TryGetValue(wn, out sv)
                        && double.TryParse(sv, System.Globalization.NumberStyles.Float, H.IC, out v)
                        && Math.Abs(v - wert.Value) < 1.5e-3)
                    { passt = wn; break; }
                }
            if (passt != null) zuordnung[name] = passt;
            else offen.Add(name);
        }
        // unbekannte Werte: vermessen
        var varianten = new Dictionary<string, List<object>>();
        if (offen.Count > 0)
        {
            // Without a measuring callback, every unmatched name is only reported.
            if (messen == null)
            {
                foreach (string n in offen) hinweise.Add(T.Tr("nicht_best", teilname, n));
                offen.Clear();
            }
            else
            {
                varianten = messen(tab, offen, hinweise);
                foreach (string nm in offen)
                    if (!varianten.ContainsKey(nm)) hinweise.Add(T.Tr("nicht_best", teilname, nm));
                // nicht gemessene aussortieren
                offen = offen.FindAll(varianten.ContainsKey);
            }
        }
        // Primaerparameter pro Gewindegroesse (aus dem Teil)
        var primNachName = new Dictionary<string, Dictionary<string, string>>();
        if (teil != null)
            foreach (var pw in teil.PrimWerte)
            {
                string n;
                pw.TryGetValue("threadName", out n);
                // Each thread name maps to its entry of primary values, and entries without
                // threadName are ignored.
                if (n != null) primNachName[n] = pw;
            }

        // New M_ columns are inserted just before Thread_Series, or appended when that column is
        // absent.
        int gew = tab.Kopf.IndexOf("Thread_Series");
        if (gew < 0) gew = tab.Kopf.Count;
        var neu = new List<string[]>();             // [name, spalte]
        foreach (string name in zuordnung.Keys.Concat(offen).OrderBy(x => x, StringComparer.Ordinal))
        {
            string spalte = "M_" + Bibliothek.Spaltenname(name);
            tab.Kopf.Insert(gew, spalte);
            for (int r = 0; r < tab.Daten.Count; r++)
            {
                object wert;
                if (zuordnung.ContainsKey(name))
                {
                    Dictionary<string, string> pw;
                    string sv = null;
                    // A matched column takes, per row, the size of the thread named in the row's
                    // first cell; H.Zahl gets null when that thread or size is missing.
                    if (primNachName.TryGetValue(H.Str(tab.Daten[r][0]), out pw))
                        pw.TryGetValue(zuordnung[name], out sv);
                    wert = H.Zahl(sv);
                }
                else wert = varianten[name][r];
                tab.Daten[r].Insert(gew, wert);
            }
            // Advancing the position keeps the inserted columns in name order.
            gew++;
            neu.Add(new[] { name, spalte });
        }
        int nr = MaxNr(d) + 1;
        var neueParameter = new List<string>();
        foreach (var p in neu)
        {
            string name = p[0], spalte = p[1];
            var reG = new Regex(@"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);
            var zu = new List<int>();
            foreach (Match m in Regex.Matches(d, @"#(\d+)=(?:DOUBLEPARAMETER|ANGLEPARAMETER)\((.*?)\);", RegexOptions.Singleline))
                if (reG.IsMatch(Felder(m.Groups[2].Value)[6])) zu.Add(int.Parse(m.Groups[1].Value));
            foreach (int z in zu)
            {
                d = ErsetzeEintrag(d, z, f =>
                {
                    // In fields 1 and 6 the measured name is replaced by the column name built
                    // above.
                    f[1] = reG.Replace(f[1], spalte);
                    f[6] = reG.Replace(f[6], spalte);
                    return f;
                });
            }
            // The new parameter is named after the column and holds Wert divided by 10, undoing
            // the scaling; e.g. Wert 8.376 is written as 0.8376.
            neueParameter.Add("#" + nr + "=DOUBLEPARAMETER('" + spalte + @"','',$,'',0,0,'',$,.F.,.F.,.F.,"
                     + Real(gm[name].Wert.Value / 10) + ",0);");
            // den neuen Parameter in die PARAMETERTABLE-Liste aufnehmen
            var reLst = new Regex(@"(#\d+=PARAMETERTABLE\(\()");
            // Only the first PARAMETERTABLE gets the new number, added at the front of its list.
            d = reLst.Replace(d, m => m.Groups[1].Value + "#" + nr + ",", 1);
            nr++;
        }
        if (neueParameter.Count > 0)
        {
            int last = d.LastIndexOf("ENDSEC;", StringComparison.Ordinal);
            d = d.Substring(0, last) + string.Join("\r\n", neueParameter) + "\r\n" + d.Substring(last);
        }
        return d;
    }

    // Messwerte je Tabellenzeile; nur vollstaendig gemessene Spalten bleiben.
    public static Dictionary<string, List<object>> MessenAuswahl(Tabelle tab, Func<List<object>, Dictionary<string, double>> rechne)
    {
        List<List<object>> daten = tab.Daten;
        // eine Rechnung je Schluessel
        var rep = new Dictionary<string, int>();
        var ziel = new List<string>();
        for (int i = 0; i < daten.Count; i++)
        {
            string k = H.Schluessel(daten[i][0]);
            if (!rep.ContainsKey(k)) { rep[k] = i; ziel.Add(k); }
        }
        // Only the first row of each key is computed at first.
        var voll = new Dictionary<int, Dictionary<string, double>>();
        foreach (int i in rep.Values) voll[i] = rechne(daten[i]);
        // liefert eine weitere Zeile mit gleichem Schluessel abweichende
        // Messwerte, wird jede Zeile gerechnet
        bool kollision = false;
        foreach (string k in ziel)
        {
            int i = rep[k];
            // Only the first key that has another row is checked: that row is computed and
            // compared value by value.
            List<int> dupl = Enumerable.Range(0, daten.Count).Where(j => j != i && H.Schluessel(daten[j][0]) == k).ToList();
            if (dupl.Count > 0)
            {
                Dictionary<string, double> v2 = rechne(daten[dupl[0]]);
                voll[dupl[0]] = v2;
                foreach (string n in v2.Keys)
                    if (voll[i].ContainsKey(n) && Math.Abs(v2[n] - voll[i][n]) > 1e-6) { kollision = true; break; }
                break;
            }
        }
        if (kollision)
            for (int i = 0; i < daten.Count; i++) if (!voll.ContainsKey(i)) voll[i] = rechne(daten[i]);
        // je Messname eine Spalte
        var namen = new HashSet<string>();
        foreach (Dictionary<string, double> d in voll.Values) namen.UnionWith(d.Keys);
        var auswahl = new Dictionary<string, List<object>>();
        foreach (string n in namen)
        {
            var spalte = new List<object>();
            for (int i = 0; i < daten.Count; i++)
            {
                // Rows without their own result use the result of the first row with the same key.
                int s = voll.ContainsKey(i) ? i : rep[H.Schluessel(daten[i][0])];
                // Values pass through six-decimal text, so e.g. 1.23456789 becomes 1.234568.
                spalte.Add(voll[s].ContainsKey(n) ? H.Zahl(voll[s][n].ToString("F6", H.IC)) : null);
            }
            // A name missing from any row's result gets no column.
            if (spalte.All(v => v != null)) auswahl[n] = spalte;
        }
        return auswahl;
    }

    // --- der Stift -----------------------------------------------

    public static readonly string[] GewSp = { "Thread_Series", "Thread_Size", "Thread_Designation", "Thread_External_Class", "Thread_Internal_Class" };
    /// <summary>
    /// MasseErsetzen compares these sizes in this order, and the first one within tolerance wins.
    /// </summary>
    private static readonly string[] GewindeWerte = { "minorDiameter", "majorDiameter", "pitchDiameter", "tapDrill", "pitch" };

    // liefert die neue Datei.
    public static byte[] Verknuepfen(byte[] daten, Tabelle tab, string xlsxName, List<string> hinweise, string teilname, Teil teil, MessFn messen)
    {
        byte[] original;
        // Only the STEP_DATA stream's data is replaced before the list goes back to Cfb.Schreiben
        // together with original.
        List<Stream_> streams = Cfb.Lesen(daten, out original);
        Stream_ step = streams.Find(s => s.Name == "STEP_DATA");
        if (step == null) throw new Exception(T.Tr("step_fehlt"));
        string d = H.Latin1.GetString(step.Daten);
        // A text that already holds an anchor is refused, the same test HatAnker makes.
        if (d.Contains("=SPREADSHEETANCHOR(")) throw new Exception(T.Tr("bereits"));
        // The version must be 29 or start with two digits from 30 to 99; e.g. 31 passes and 28
        // fails.
        if (!Regex.IsMatch(d, @"SCHEMAVERSION\('PRODUCTVERSION (29|[3-9]\d)"))
            throw new Exception(T.Tr("format"));

        // This runs first because it can add M_ columns to tab.Kopf and parameters to d, which the
        // steps below must see.
        d = MasseErsetzen(d, tab, teil, messen, hinweise, teilname);
        int nr = MaxNr(d) + 1;
        var doppelPar = new HashSet<string>();
        foreach (Match m in Regex.Matches(d, @"=DOUBLEPARAMETER\('([^']*)'")) doppelPar.Add(m.Groups[1].Value);
        var winkelPar = new HashSet<string>();
        foreach (Match m in Regex.Matches(d, @"=ANGLEPARAMETER\('([^']*)'")) winkelPar.Add(m.Groups[1].Value);
        var snr = new List<string>();
        var spaltenNr = new List<int>();
        for (int i = 0; i < tab.Kopf.Count; i++)
        {
            string k = tab.Kopf[i];
            // restr is 6 for thread columns, 2 for columns naming a DOUBLEPARAMETER and 1
            // otherwise; e.g. headers Part, d1, Thread_Series with d1 a double parameter give 1,
            // 2, 6.
            int restr = Array.Exists(GewSp, s => s == k) ? 6 : (doppelPar.Contains(k) ? 2 : 1);
            if (winkelPar.Contains(k)) hinweise.Add(T.Tr("winkel_text", teilname, k));
            // The sample value comes from the first row, or is empty when there are no rows.
            object probe = tab.Daten.Count > 0 ? tab.Daten[0][i] : "";
            string ptext = H.IstZahl(probe) ? H.ZahlText(probe) : H.Str(probe);
            int mm;
            // A column without a filter entry writes 0, since TryGetValue leaves mm at its
            // default.
            tab.Filter.TryGetValue(k, out mm);
            snr.Add("#" + nr + "=SPREADSHEETCOLUMNDATA(" + i + "," + Text(k) + "," + Text(k)
                    + "," + Text(ptext) + "," + restr + "," + mm.ToString(H.IC) + ",0);");
            spaltenNr.Add(nr);
            nr++;
        }
        int ankerNr = nr;
        // The anchor takes the number after the last column entity and lists all column entities
        // in header order.
        snr.Add("#" + ankerNr + "=SPREADSHEETANCHOR(" + Text(xlsxName) + ",0,(" + string.Join(",", Array.ConvertAll(spaltenNr.ToArray(), s => "#" + s)) + "),$,$);");

        // Tabellenparameter, deren letztes Feld 0 ist, auf 1 setzen
        var spalten = new HashSet<string>(tab.Kopf);
        d = Regex.Replace(d, @"(#\d+=DOUBLEPARAMETER\()(.*?)(\);)", m =>
        {
            List<string> f = Felder(m.Groups[2].Value);
            string ziel = f[0].Trim().Trim('\'');
            if (spalten.Contains(ziel) && f[f.Count - 1].Trim() == "0")
            {
                f[f.Count - 1] = f[f.Count - 1].Replace("0", "1");
                return m.Groups[1].Value + string.Join(",", f) + m.Groups[3].Value;
            }
            return m.Value;
        }, RegexOptions.Singleline);
        // The first header is skipped; any other column that is neither a thread column nor a
        // parameter name only produces a hint.
        foreach (string k in tab.Kopf.Skip(1))
            if (!Array.Exists(GewSp, s => s == k) && !doppelPar.Contains(k) && !winkelPar.Contains(k))
                hinweise.Add(T.Tr("kein_param", teilname, k));

        // DESIGNPART verweist auf den Anker
        Match dp = Regex.Match(d, @"(#\d+=DESIGNPART\()(.*?)(\);)", RegexOptions.Singleline);
        if (!dp.Success) throw new Exception(T.Tr("designpart"));
        List<string> f2 = Felder(dp.Groups[2].Value);
        // DESIGNPART needs at least 30 fields and an empty field 29; otherwise an error is thrown
        // and nothing is written back.
        if (f2.Count < 30 || f2[29].Trim() != "$") throw new Exception(T.Tr("unbekannt"));
        f2[29] = "#" + ankerNr;
        d = d.Substring(0, dp.Index) + dp.Groups[1].Value + string.Join(",", f2)
          + dp.Groups[3].Value + d.Substring(dp.Index + dp.Length);

        int p = d.LastIndexOf("ENDSEC;", StringComparison.Ordinal);
        // Column entities and the anchor go before the last ENDSEC;, after any parameters
        // MasseErsetzen added.
        d = d.Substring(0, p) + string.Join("\r\n", snr) + "\r\n" + d.Substring(p);

        int gew = tab.Kopf.IndexOf("Thread_Series");
        // Thread data is linked only when tab.Gew is positive and the first row holds a non-empty
        // Thread_Series string, which serves as the series.
        if (tab.Gew > 0 && tab.Daten.Count > 0 && gew >= 0 && tab.Daten[0][gew] is string
            && !string.IsNullOrEmpty((string)tab.Daten[0][gew]))
            d = GewindeAnTabelle(d, (string)tab.Daten[0][gew], hinweise, teilname);

        step.Daten = H.Latin1.GetBytes(d);
        return Cfb.Schreiben(streams, original);
    }

    public static bool HatAnker(byte[] daten)
    {
        byte[] m;
        // Reads the streams as Verknuepfen does and reports whether STEP_DATA already holds an
        // anchor; without that stream it returns false.
        Stream_ s = Cfb.Lesen(daten, out m).Find(x => x.Name == "STEP_DATA");
        return s != null && H.Latin1.GetString(s.Daten).Contains("=SPREADSHEETANCHOR(");
    }

    /// <summary>
    /// Nr is the entity number, F its field list and Wert the value times 10, null for angle
    /// parameters or unparseable values.
    /// </summary>
    private class Gm { public int Nr; public List<string> F; public double? Wert; }
}
