/*
 * Wraps XML elements so that callers walk a parsed document by local names only, ignoring
 * namespaces. Lesen parses bytes and returns the root, and the lookups return fresh wrappers, or
 * null where no child or attribute matches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// An XML element. Names compare by local name, so a "type" attribute may also come as xsi:type.
/// </summary>
class Knoten
{
    readonly XElement e;

    Knoten(XElement e) { this.e = e; }

    public static Knoten Lesen(byte[] daten)
    {
        using (MemoryStream ms = new MemoryStream(daten))
            return new Knoten(XDocument.Load(ms).Root);
    }

    public string Name { get { return e.Name.LocalName; } }
    public string Text { get { return e.Value; } }
    /// <summary>
    /// Builds a new list of new wrappers on each read, so a loop should keep the result instead of
    /// reading the property again.
    /// </summary>
    public List<Knoten> Kinder { get { return e.Elements().Select(x => new Knoten(x)).ToList(); } }

    public Knoten Kind(string name) { return Alle(name).FirstOrDefault(); }

    public List<Knoten> Alle(string name)
    {
        return e.Elements().Where(x => x.Name.LocalName == name).Select(x => new Knoten(x)).ToList();
    }

    public string Txt(string name)
    {
        Knoten k = Kind(name);
        return k == null ? null : k.Text;
    }

    public string A(string name)
    {
        XAttribute a = e.Attributes().FirstOrDefault(x => !x.IsNamespaceDeclaration && x.Name.LocalName == name);
        return a == null ? null : a.Value;
    }
}
