using System.Collections.Generic;
using System.IO;
using OpenMcdf;

/// <summary>
/// The compound file of an .AD_PRT part, through OpenMcdf.
/// </summary>
static class Cfb
{
    /// <summary>
    /// The streams of the root storage. original is the file itself, which Schreiben starts from.
    /// </summary>
    public static List<Stream_> Lesen(byte[] daten, out byte[] original)
    {
        original = daten;
        List<Stream_> erg = new List<Stream_>();
        using (RootStorage root = RootStorage.Open(new MemoryStream(daten, false)))
            foreach (EntryInfo e in root.EnumerateEntries())
            {
                if (e.Type != EntryType.Stream) continue;
                using (CfbStream s = root.OpenStream(e.Name))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    erg.Add(new Stream_ { Name = e.Name, Daten = ms.ToArray() });
                }
            }
        return erg;
    }

    /// <summary>
    /// The original file with the given streams' contents replaced; every other entry is kept.
    /// </summary>
    public static byte[] Schreiben(List<Stream_> streams, byte[] original)
    {
        MemoryStream ms = new MemoryStream();
        ms.Write(original, 0, original.Length);
        using (RootStorage root = RootStorage.Open(ms, StorageModeFlags.LeaveOpen))
            foreach (Stream_ st in streams)
                using (CfbStream s = root.OpenStream(st.Name))
                {
                    s.SetLength(0);
                    s.Write(st.Daten, 0, st.Daten.Length);
                }
        return ms.ToArray();
    }
}
