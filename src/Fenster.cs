/*
 * Provides a Windows Forms window where the user picks a source file and an absolute target
 * folder, then runs Umwandler.Umwandeln on a background thread. The worker streams log lines and
 * progress values back to the window through BeginInvoke. The worker and the window share a few
 * pieces of state: the volatile abbruch flag, set by the cancel button or by closing the window
 * and polled by the worker, and letzterOrdner, written by the worker and read by the open-folder
 * button. Starten disables the input controls before the thread starts, and the worker's final UI
 * callback enables them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal class Fenster : Form
{
    /// <summary>
    /// Written on the UI thread and read by the worker through the poll delegate passed in Lauf;
    /// volatile makes each poll see the latest value.
    /// </summary>
    volatile bool abbruch;
    Thread arbeit;
    string letzterOrdner;
    private ComboBox cbSprache = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

    private Label lSprache = new Label();
    private Label lBib = new Label(), lZiel = new Label(), lHinweis = new Label(), lAutor = new Label();
    private TextBox tBib = new TextBox(), tZiel = new TextBox();
    private Button bBib = new Button(), bZiel = new Button(), bStart = new Button(), bAbbr = new Button(), bOrdner = new Button();
    private ProgressBar fort = new ProgressBar();
    private TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };

    const string Version = "1.1";

    Fenster()
    {
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(640, 460);
        StartPosition = FormStartPosition.CenterScreen;
        try
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.ico"))
                if (s != null) Icon = new Icon(s);
        }
        catch { }

            cbSprache.Items.AddRange(new object[] { "Deutsch", "English" });
            // A German UI culture selects index 0, Deutsch; every other culture selects English.
            cbSprache.SelectedIndex = System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName == "de" ? 0 : 1;
            // The handler is attached only after SelectedIndex is set, so Texte does not run
            // halfway through construction; the constructor calls it once at its end instead.
            cbSprache.SelectedIndexChanged += delegate { Texte(); };

            // -------- layout --------
            int m = 14, y = 14, w = ClientSize.Width - 2 * m;
            lSprache.SetBounds(m, y + 4, 120, 22);
            cbSprache.SetBounds(m + 130, y, 140, 24);
            y += 40;
            lBib.SetBounds(m, y, w, 20); y += 22;
            tBib.SetBounds(m, y, w - 140, 26);
            bBib.SetBounds(m + w - 130, y - 1, 130, 28); y += 40;
            lZiel.SetBounds(m, y, w, 20); y += 22;
            tZiel.SetBounds(m, y, w - 140, 26);
            bZiel.SetBounds(m + w - 130, y - 1, 130, 28);
            y += 40;
            lHinweis.SetBounds(m, y, w, 22);
            lHinweis.ForeColor = Color.FromArgb(0x96, 0x3c, 0x00);
            y += 30;
            bStart.SetBounds(m, y, 150, 32);
            bAbbr.SetBounds(m + 160, y, 130, 32);
            bOrdner.SetBounds(m + w - 180, y, 180, 32);
            y += 44;
            fort.SetBounds(m, y, w, 20); y += 30;
            log.SetBounds(m, y, w, ClientSize.Height - y - 40);
            lAutor.SetBounds(m, ClientSize.Height - 28, w, 20);
            lAutor.ForeColor = Color.Gray;
            lAutor.Text = "Erika Muster, muster.example / Muster Konstruktion";
            foreach (var c in new Control[] { tBib, tZiel, log, fort, lBib, lZiel, lHinweis })
                c.Anchor |= AnchorStyles.Right;
            bBib.Anchor = bZiel.Anchor = bOrdner.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            log.Anchor |= AnchorStyles.Bottom;
            lAutor.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.AddRange(new Control[] {
                lSprache, cbSprache, lBib, tBib, bBib, lZiel, tZiel, bZiel, lHinweis, bStart, bAbbr, bOrdner,
                fort, log, lAutor });

            // The target is pre-filled only when Umwandler.ToolboxStandard exists; otherwise the
            // user must type or browse for a path.
            tZiel.Text = Directory.Exists(Umwandler.ToolboxStandard)
                ? Umwandler.ToolboxStandard : "";
            bAbbr.Enabled = false; bOrdner.Enabled = false;

            bBib.Click += delegate { BibWaehlen(); };
            bZiel.Click += delegate { ZielWaehlen(); };
            bStart.Click += delegate { Starten(); };
            bAbbr.Click += delegate { abbruch = true; bAbbr.Enabled = false; };
            bOrdner.Click += delegate
            {
                if (letzterOrdner != null && Directory.Exists(letzterOrdner))
                    Process.Start("explorer.exe", "\"" + letzterOrdner + "\"");
            };
            // While the worker is alive, closing is refused and abbruch is raised, so the user has
            // to close again once the run has ended.
            FormClosing += delegate (object s, FormClosingEventArgs e)
            {
                if (arbeit != null && arbeit.IsAlive) { abbruch = true; e.Cancel = true; }
            };

        Texte();
    }

    void Texte()
    {
        T.Sprache = cbSprache.SelectedIndex == 1 ? "en" : "de";
        Text = T.Tr("titel") + " " + Version;
        lSprache.Text = T.Tr("ui_sprache");
        lBib.Text = T.Tr("ui_bib"); lZiel.Text = T.Tr("ui_ziel");
        bBib.Text = bZiel.Text = T.Tr("ui_durchsuchen");
        bStart.Text = T.Tr("ui_start"); bAbbr.Text = T.Tr("ui_abbrechen"); bOrdner.Text = T.Tr("ui_ordner_oeffnen");
        lHinweis.Text = T.Tr("ui_hinweis_alibre");
    }

    void BibWaehlen()
    {
        using (var dlg = new OpenFileDialog { Filter = T.Tr("dlg_filter"), Title = T.Tr("dlg_bib") })
        {
            try
            {
                // The last existing "Part Generator" subfolder becomes the dialog's start folder;
                // any failure, such as a missing base folder, is ignored and the dialog opens at
                // its default.
                var kandidat = Directory.GetDirectories(@"C:\ProgramData\Alibre Design")
                    .Select(p => Path.Combine(p, "Part Generator")).Where(Directory.Exists).LastOrDefault();
                if (kandidat != null) dlg.InitialDirectory = kandidat;
            }
            catch { }
            if (dlg.ShowDialog(this) == DialogResult.OK) tBib.Text = dlg.FileName;
        }
    }

    void ZielWaehlen()
    {
        using (var dlg = new FolderBrowserDialog { Description = T.Tr("dlg_ziel"), SelectedPath = tZiel.Text })
            if (dlg.ShowDialog(this) == DialogResult.OK) tZiel.Text = dlg.SelectedPath;
    }

    // von der Hintergund-arbeit aus
    void Log(string s)
    {
        // Calls from the worker are re-posted asynchronously to the UI thread, so the worker never
        // waits on the window.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
        // "\r\n" is first reduced to "\n" so that the second Replace does not double existing
        // Windows line breaks.
        log.AppendText(s.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine);
    }

    void Starten()
    {
        if (!File.Exists(tBib.Text))
        { MessageBox.Show(this, T.Tr("ui_bib_fehlt"), Text); return; }
        tZiel.Text = tZiel.Text.Trim();
        if (tZiel.Text == "")
        { MessageBox.Show(this, T.Tr("ui_ziel_fehlt"), Text); return; }
        string ziel = tZiel.Text;
        // Only drive-rooted or UNC paths pass: "C:\Teile" and "\\server\share" are accepted, while
        // "C:Teile" (ziel[2] is 'T') and "Teile\x" are rejected.
        bool vollständig = ziel.Length >= 3 && char.IsLetter(ziel[0]) && ziel[1] == ':' && (ziel[2] == '\\' || ziel[2] == '/')
            || ziel.StartsWith(@"\\");
        if (!vollständig)
        { MessageBox.Show(this, T.Tr("ui_ziel_pfad"), Text); return; }
        // The else binds to the inner if, so the folder is created only when the user answers Yes;
        // a creation error shows a message and aborts the start.
        if (!Directory.Exists(tZiel.Text))
            if (MessageBox.Show(this, T.Tr("ui_ziel_anlegen", tZiel.Text), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            else try { Directory.CreateDirectory(tZiel.Text); }
            catch (Exception ex)
            { MessageBox.Show(this, T.Tr("ui_ziel_fehler", tZiel.Text, ex.Message), Text); return; }

        // The paths are copied into locals so the worker never reads the text boxes across
        // threads.
        string adlib = tBib.Text;
        abbruch = false;
        // The language box is locked too, because Texte changes T.Sprache, which stays fixed for
        // the length of the run.
        bStart.Enabled = bOrdner.Enabled = cbSprache.Enabled =bZiel.Enabled = bBib.Enabled = false;
        bAbbr.Enabled = true;
        log.Clear();
        fort.Value = 0;
        arbeit = new Thread(delegate () { Lauf(adlib, ziel); });
        // SetApartmentState must be called before Start; as a background thread, the worker does
        // not keep the process alive after the window closes.
        arbeit.SetApartmentState(ApartmentState.STA);
        arbeit.IsBackground = true;
        arbeit.Start();
    }

    // ---------------- Hintergrundlauf ----------------------------------------
    void Lauf(string adlib, string ziel)
    {
        string ergebnis = null;
        Ergebnis sum = null;
        var sw = Stopwatch.StartNew();
        try
        {
            object alibre = AX.Verbinden();
            if (alibre == null)
                ergebnis = T.Tr("ui_kein_alibre");
            else
            {
                Log(T.Tr("ui_alibre_verbunden"));
                // The progress callback guards the bar: n = 0 gives Maximum 1, and i = 5 with n =
                // 3 clamps Value to 3.
                sum = Umwandler.Umwandeln(alibre, adlib, ziel, new Action<string>(Log),
                    (i, n) => BeginInvoke(new Action(delegate () { fort.Maximum = Math.Max(1, n); fort.Value = Math.Min(i, fort.Maximum); })),
                    delegate () { return abbruch; });
                // Set from the worker; it is read later on the UI thread when the final callback
                // enables the open-folder button.
                letzterOrdner = sum.Zielordner;
                // Fortgesetzt takes precedence over Existierte; when neither is set, the prefix is
                // empty.
                string hinweisFortgesetzt = sum.Fortgesetzt
                    ? T.Tr("dlg_fortsetzen", Path.GetFileName(sum.Zielordner)) + "\n\n"
                    : sum.Existierte ? T.Tr("dlg_existiert", Path.GetFileName(sum.Zielordner)) + "\n\n" : "";
                // A cancel wins over a halt, which wins over normal completion; only completion
                // reports the elapsed seconds and the count of Hinweise.
                if (sum.Abgebrochen)
                    ergebnis = T.Tr("ui_abgebrochen", sum.Bericht.Count, sum.Teile);
                else if (sum.Angehalten)
                    ergebnis = hinweisFortgesetzt + T.Tr("dlg_angehalten_ext", sum.Ok, sum.Teile);
                else
                    ergebnis = hinweisFortgesetzt + T.Tr("dlg_fertig",
                        sum.Ok, sum.Teile, sw.Elapsed.TotalSeconds, sum.Hinweise.Count, T.Tr("datei_hinweise"), sum.Zielordner);
            }
        }
        catch (Exception ex)
        {
            // The user sees only the message, while the log receives the full exception text
            // including the stack trace.
            ergebnis = T.Tr("ui_fehler", ex.Message);
            Log(ex.ToString());
        }
        // Runs on the UI thread after every outcome, including errors, so the controls are always
        // enabled again.
        BeginInvoke(new Action(delegate ()
        {
            Log(ergebnis);
            bStart.Enabled = cbSprache.Enabled = bZiel.Enabled = bBib.Enabled = true;
            bAbbr.Enabled = false;
            // letzterOrdner can still be set from an earlier run, in which case the button stays
            // usable even after a failure.
            bOrdner.Enabled = letzterOrdner != null;
            MessageBox.Show(this, ergebnis, Text);
        }));
    }

    /// <summary>
    /// Windows Forms dialogs and the message loop require the main thread to be single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Fenster());
    }
}

/// <summary>
/// Delegate type that takes a Tabelle and two string lists and returns lists of objects keyed by
/// string.
/// </summary>
delegate Dictionary<string, List<object>> MessFn(Tabelle tab, List<string> namen, List<string> hinweise);
