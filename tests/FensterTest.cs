/*
 * Checks with xUnit that switching the window's language box retitles the form and relabels its
 * labels and buttons, reaching the private controls by reflection. Tests run one after another
 * because T.Sprache is static state that all tests share.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FensterTest
{
    static T_ Feld<T_>(object o, string name)
    {
        return (T_)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void SpracheWechseltTitelBeschriftungenUndKnoepfe()
    {
        // The nonPublic argument lets CreateInstance use a constructor that is not public.
        using (Form f = (Form)Activator.CreateInstance(typeof(Fenster), true))
        {
            ComboBox sprache = Feld<ComboBox>(f, "cbSprache");
            Label bib = Feld<Label>(f, "lBib");
            Button start = Feld<Button>(f, "bStart");
            Assert.StartsWith(T.Tr("titel"), f.Text);
            Assert.Equal(T.Tr("ui_bib"), bib.Text);

            sprache.SelectedIndex = 1;
            // The title carries the text of titel followed by a version suffix.
            Assert.Equal(T.D["titel"][1] + " 1.1", f.Text);
            Assert.Equal(T.D["ui_bib"][1], bib.Text);
            Assert.Equal(T.D["ui_start"][1], start.Text);

            sprache.SelectedIndex = 0;
            Assert.Equal(T.D["titel"][0] + " 1.1", f.Text);
            Assert.Equal(T.D["ui_bib"][0], bib.Text);
            Assert.Equal(T.D["ui_start"][0], start.Text);
        }
    }
}
