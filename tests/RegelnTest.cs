using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

public class RegelnTest
{
    const string Db = @"<?xml version='1.0' encoding='utf-8'?>
<library xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
 <parts>
  <part>
   <partName>Bolzen</partName><standard>DIN 1</standard><generic>Bolzen</generic><specific>Stahl</specific>
   <fileName>Bolzen.AD_PRT</fileName>
   <primaryParameter xsi:type='numericParameterType'>
    <parameterName>D</parameterName>
    <values><value>10</value><value>20</value><value>30</value><value>35</value></values>
   </primaryParameter>
   <parameters>
    <parameter><parameterName>Werkstoff</parameterName><values>
     <value valueSet='w' drivingParameter='D' drivingRangeLo='0' drivingRangeHi='100'>S235</value>
    </values></parameter>
    <parameter><parameterName>L</parameterName><values>
     <value valueSet='a' drivingParameter='D' drivingValue='10'>40</value>
     <value valueSet='a' drivingParameter='D' drivingValue='10'>50</value>
     <value valueSet='b' drivingParameter='D' drivingRangeLo='20' drivingRangeHi='30'>60</value>
    </values></parameter>
    <parameter><parameterName>K</parameterName><values>
     <value valueSet='k' drivingParameter='X' drivingValue='1'>5</value>
    </values></parameter>
   </parameters>
  </part>
 </parts>
</library>";

    static Tabelle Lesen(List<string> hinweise)
    {
        T.Sprache = "de";
        Teil teil = Bibliothek.TeileLesen(Encoding.UTF8.GetBytes(Db)).Single();
        return Bibliothek.Tabelle(teil, new Dictionary<string, SortedDictionary<string, GewEintrag>>(), hinweise);
    }

    [Fact]
    public void ZeilenWerdenVervielfachtUndBereicheSchliessenDieGrenzenEin()
    {
        Tabelle tab = Lesen(new List<string>());
        Assert.Equal(new[] { "D", "Werkstoff", "L", "K" }, tab.Kopf);
        // D = 10 gives two rows; 20 and 30 lie on the bounds of the range 20..30.
        Assert.Equal(new object[] { 10.0, 10.0, 20.0, 30.0 }, tab.Daten.Select(z => z[0]));
        Assert.Equal(new object[] { 40.0, 50.0, 60.0, 60.0 }, tab.Daten.Select(z => z[2]));
        Assert.All(tab.Daten, z => Assert.Equal("S235", z[1]));
        Assert.Equal(0, tab.Gew);
    }

    [Fact]
    public void ZeileOhneWertUndUnaufloesbarerParameterWerdenNotiert()
    {
        var hinweise = new List<string>();
        Lesen(hinweise);
        Assert.Contains(T.Tr("kein_wert", "Bolzen", "L", "D", "35"), hinweise);
        Assert.Contains(T.Tr("nicht_aufl", "Bolzen", "K"), hinweise);
    }

    [Fact]
    public void FilterNimmtNurSpaltenDieZeilenUnterscheiden()
    {
        Tabelle tab = Lesen(new List<string>());
        Assert.Equal(new Dictionary<string, int> { { "D", 1 }, { "L", 2 } }, tab.Filter);
    }
}
