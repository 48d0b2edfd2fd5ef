/*
 * Gives every message, label, dialog filter and output file name a key that does not depend on the
 * language, and callers pass that key with the values for its numbered placeholders. Sprache is
 * read on each call, so switching it changes only texts fetched afterwards, and a control already
 * showing a text keeps it until it is relabelled. The report, notes and progress file names are
 * also looked up here, so those names follow the language in force when they are fetched.
 */
using System.Collections.Generic;

/// <summary>
/// The texts of the program in German and English. D maps each key to its German and its English
/// text; Tr formats the text of the current language.
/// </summary>
static class T
{
    /// <summary>"de" or "en".</summary>
    public static string Sprache = "de";

    /// <summary>
    /// Index 0 holds the German text and index 1 the English one, so every entry needs both.
    /// Placeholders are numbered by argument position, not by their place in the sentence:
    /// name_geaendert shows {2} first, and with the arguments H.NamePruefen passes (kind, name,
    /// part, new name) the English text reads part, then kind and old name, then the new name. Both
    /// languages of a key must use the same numbers, since one argument list serves either. The
    /// kopf text is a semicolon-separated header of eight columns, and dlg_filter pairs
    /// descriptions with patterns, separated by the bar character.
    /// </summary>
    public static readonly Dictionary<string, string[]> D = new Dictionary<string, string[]>
    {
        // -------- window --------
        { "titel", new[] { "LibPilot – Part-Generator-Bibliothek in Toolbox umwandeln", "LibPilot – convert a Part Generator library to Toolbox" } },
        { "ui_sprache", new[] { "Sprache:", "Language:" } },
        { "ui_bib", new[] { "Part-Generator-Bibliothek (.adlib):", "Part Generator library (.adlib):" } },
        { "ui_ziel", new[] { "Zielordner (Toolbox):", "Target folder (Toolbox):" } },
        { "ui_durchsuchen", new[] { "Durchsuchen …", "Browse …" } },
        { "ui_start", new[] { "Umwandeln", "Convert" } },
        { "ui_abbrechen", new[] { "Abbrechen", "Cancel" } },
        { "ui_ordner_oeffnen", new[] { "Zielordner öffnen", "Open target folder" } },
        { "ui_hinweis_alibre", new[] { "Alibre Design muss gestartet sein, bevor die Umwandlung beginnt.", "Alibre Design must be running before the conversion starts." } },
        { "ui_bib_fehlt", new[] { "Bitte eine vorhandene Bibliotheksdatei (.adlib) wählen.", "Please choose an existing library file (.adlib)." } },
        { "ui_ziel_fehlt", new[] { "Bitte einen Zielordner angeben.", "Please enter a target folder." } },
        { "ui_ziel_pfad", new[] { "Der Zielordner muss ein vollständiger Pfad sein, z. B. C:\\Toolbox.", "The target folder must be a full path, e.g. C:\\Toolbox." } },
        { "ui_ziel_anlegen", new[] { "Der Ordner {0} existiert nicht. Soll er angelegt werden?", "The folder {0} does not exist. Create it?" } },
        { "ui_ziel_fehler", new[] { "Der Ordner {0} kann nicht angelegt werden: {1}", "The folder {0} cannot be created: {1}" } },
        { "ui_kein_alibre", new[] { "Alibre Design läuft nicht. Bitte Alibre Design starten und erneut versuchen.", "Alibre Design is not running. Please start Alibre Design and try again." } },
        { "ui_alibre_verbunden", new[] { "Mit Alibre Design verbunden.", "Connected to Alibre Design." } },
        { "ui_abgebrochen", new[] { "Abgebrochen: {0} von {1} Teilen bearbeitet.", "Cancelled: {0} of {1} parts processed." } },
        { "ui_fehler", new[] { "Fehler: {0}", "Error: {0}" } },
        { "dlg_filter", new[] { "Part-Generator-Bibliothek (*.adlib)|*.adlib|Alle Dateien (*.*)|*.*", "Part Generator library (*.adlib)|*.adlib|All files (*.*)|*.*" } },
        { "dlg_bib", new[] { "Bibliothek wählen", "Choose library" } },
        { "dlg_ziel", new[] { "Zielordner wählen", "Choose target folder" } },
        { "dlg_fortsetzen", new[] { "Ein früherer Lauf in „{0}“ wurde fortgesetzt.", "An earlier run in \"{0}\" was resumed." } },
        { "dlg_existiert", new[] { "Der Ordner „{0}“ bestand schon; vorhandene Dateien wurden ersetzt.", "The folder \"{0}\" existed already; existing files were replaced." } },
        { "dlg_angehalten_ext", new[] { "Angehalten: {0} von {1} Teilen fertig. Alibre Design braucht zu viel Speicher. Bitte Alibre Design neu starten und die Umwandlung erneut starten; sie setzt an dieser Stelle fort.", "Halted: {0} of {1} parts done. Alibre Design uses too much memory. Please restart Alibre Design and start the conversion again; it resumes where it stopped." } },
        { "dlg_fertig", new[] { "Fertig: {0} von {1} Teilen umgewandelt in {2:0} s.\n{3} Hinweise in {4}.\n\nZiel: {5}", "Done: {0} of {1} parts converted in {2:0} s.\n{3} notes in {4}.\n\nTarget: {5}" } },
        // -------- run --------
        { "gew_anzahl", new[] { "{0} Gewinde geladen.", "{0} threads loaded." } },
        { "gew_datei", new[] { "Gewindetabelle {0} nicht lesbar: {1}", "Thread table {0} cannot be read: {1}" } },
        { "db_fehlt", new[] { "database.xml fehlt in der Bibliothek.", "database.xml is missing in the library." } },
        { "fertig_uebern", new[] { "    bereits fertig, übernommen", "    already done, taken over" } },
        { "art_teil", new[] { "Teil", "Part" } },
        { "art_gruppe", new[] { "Gruppe", "Group" } },
        { "art_untergruppe", new[] { "Untergruppe", "Subgroup" } },
        { "name_geaendert", new[] { "{2}: {0} „{1}“ enthält Zeichen, die in Dateinamen nicht erlaubt sind; verwendet wird „{3}“.", "{2}: {0} \"{1}\" holds characters that file names do not allow; \"{3}\" is used." } },
        { "datei_fehlt", new[] { "{0}: Teiledatei {1} fehlt in der Bibliothek; nur die Tabelle wurde geschrieben.", "{0}: part file {1} is missing in the library; only the table was written." } },
        { "misst", new[] { "    misst {0}", "    measuring {0}" } },
        { "mess_fehl", new[] { "{0}: Messung bei {1} fehlgeschlagen: {2}", "{0}: measuring at {1} failed: {2}" } },
        { "mess_feature", new[] { "{0}: Feature {1} fehlerhaft bei {2}", "{0}: feature {1} fails at {2}" } },
        { "nicht_verkn", new[] { "{0}: nicht verknüpft: {1}", "{0}: not linked: {1}" } },
        { "speicher", new[] { "    Alibre Design belegt {0} MB", "    Alibre Design uses {0} MB" } },
        { "angehalten", new[] { "Angehalten nach Teil {0} von {1}: Alibre Design belegt {2} MB (Grenze {3} MB).", "Halted after part {0} of {1}: Alibre Design uses {2} MB (limit {3} MB)." } },
        { "uebersprungen", new[] { "{0}: übersprungen: {1}", "{0}: skipped: {1}" } },
        { "st_ok", new[] { "verknüpft", "linked" } },
        { "st_excel", new[] { "nur Tabelle", "table only" } },
        { "st_unlinked", new[] { "nicht verknüpft", "not linked" } },
        { "st_error", new[] { "Fehler", "error" } },
        { "kopf", new[] { "Teil;Norm;Gruppe;Untergruppe;Zeilen;Filter;Status;Hinweise", "Part;Standard;Group;Subgroup;Rows;Filters;Status;Notes" } },
        { "datei_bericht", new[] { "Bericht.csv", "Report.csv" } },
        { "datei_hinweise", new[] { "Hinweise.txt", "Notes.txt" } },
        { "datei_fortschritt", new[] { "Fortschritt.jsonl", "Progress.jsonl" } },
        { "keine_hinweise", new[] { "Keine Hinweise.", "No notes." } },
        // -------- tables --------
        { "doppelt", new[] { "{0}: Parameter {1} kommt mehrfach vor; er bekommt nur eine Spalte.", "{0}: parameter {1} occurs more than once; it gets only one column." } },
        { "kein_wert", new[] { "{0}: kein Wert für {1} bei {2} = {3}; die Zeile entfällt.", "{0}: no value for {1} at {2} = {3}; the row is dropped." } },
        { "nicht_aufl", new[] { "{0}: Parameter {1} lässt sich nicht auflösen.", "{0}: parameter {1} cannot be resolved." } },
        { "klasse", new[] { "{0} Klasse {1}", "{0} class {1}" } },
        { "leer", new[] { "{0}: Zeile {1} hat leere Werte.", "{0}: row {1} has empty values." } },
        { "gew_fehlt", new[] { "{0}: Gewinde fehlt in den Gewindetabellen: {1}", "{0}: thread missing in the thread tables: {1}" } },
        { "nicht_eind", new[] { "{0}: die Filter unterscheiden nicht alle Zeilen.", "{0}: the filters do not tell all rows apart." } },
        // -------- part files --------
        { "kein_gew_feat", new[] { "{0}: kein Gewinde-Feature gefunden; das Gewinde ist nicht verknüpft.", "{0}: no thread feature found; the thread is not linked." } },
        { "winkel", new[] { "{0}: {1} ist ein Winkel und wird nicht als Maß übernommen.", "{0}: {1} is an angle and is not taken as a measure." } },
        { "nicht_best", new[] { "{0}: Maß {1} lässt sich nicht bestimmen.", "{0}: measure {1} cannot be determined." } },
        { "winkel_text", new[] { "{0}: Spalte {1} ist ein Winkel und wird als Text verknüpft.", "{0}: column {1} is an angle and is linked as text." } },
        { "kein_param", new[] { "{0}: Spalte {1} hat keinen Parameter im Teil.", "{0}: column {1} has no parameter in the part." } },
        { "step_fehlt", new[] { "STEP_DATA fehlt in der Teiledatei.", "STEP_DATA is missing in the part file." } },
        { "bereits", new[] { "Das Teil ist bereits mit einer Tabelle verknüpft.", "The part is already linked to a table." } },
        { "format", new[] { "Das Dateiformat ist zu alt (PRODUCTVERSION unter 29).", "The file format is too old (PRODUCTVERSION below 29)." } },
        { "designpart", new[] { "DESIGNPART fehlt in der Teiledatei.", "DESIGNPART is missing in the part file." } },
        { "unbekannt", new[] { "DESIGNPART hat einen unbekannten Aufbau.", "DESIGNPART has an unknown layout." } },
    };

    /// <summary>
    /// Callers hand the placeholder values straight after the key, as in Tr of ui_fehler with a
    /// message. A key whose texts have no placeholders needs no arguments.
    /// </summary>
    public static string Tr(string key, params object[] args)
    {
        // Any Sprache other than en, including null, gives the German text. A key missing from D
        // throws KeyNotFoundException, and a placeholder number at or above the argument count
        // throws FormatException, while surplus arguments are ignored. No format provider is
        // given, so the current culture applies: {2:0} in dlg_fertig turns 12.6 seconds into 13
        // and uses the machine's separators, unlike the invariant helpers in H.
        return string.Format(D[key][Sprache == "en" ? 1 : 0], args);
    }
}
