/*
 * Connects to a running automation hook and returns its Root object, then gives late-bound access
 * to it by member name. Get, Set and Call look the name up on the cached list of AlibreX
 * interfaces and invoke it through reflection, so Verbinden must have returned non-null before any
 * of them can work. AlibreSitzung builds on them: it opens a source document, saves it under a
 * target name and records each parameter's type. Each later Rechne call writes one table row in a
 * parameter transaction, records failing features and reads chosen parameters back in table units.
 * SpeicherMB reports the largest private memory of the processes of one fixed name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

static class AX
{
    /// <summary>
    /// Interfaces that Find searches in order; it stays null until Verbinden has found the hook
    /// type, and Find cannot run before then.
    /// </summary>
    static Type[] ifaces;

    public static object Verbinden()
    {
        Type t;
        // Only the fallback path creates the object here; in the COM path it stays null, so the
        // running instance is fetched further down.
        object o = null;
        string dll = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlibreX.dll");
        // Where there is no COM (Mono), the hook comes from an AlibreX.dll beside the program.
        try { t = Type.GetTypeFromProgID("AlibreX.AutomationHook"); }
        catch (NotImplementedException)
        {
            // A missing assembly yields null, the same result as a missing hook, rather than an
            // exception.
            if (!System.IO.File.Exists(dll)) return null;
            t = Assembly.LoadFrom(dll).GetType("AlibreX.AutomationHook");
            if (t != null) o = Activator.CreateInstance(t);
        }
        if (t == null) return null;
        // The interface list is built once, on the first successful lookup, and is reused
        // for every later member lookup. The ProgID gives the generic COM wrapper, whose assembly
        // is the core library; the interfaces then come from the interop assembly AlibreX.dll.
        if (ifaces == null)
            ifaces = (t.Assembly == typeof(object).Assembly ? Assembly.LoadFrom(dll) : t.Assembly)
                .GetTypes().Where(x => x.IsInterface && x.Namespace == "AlibreX").ToArray();
        // In the COM path this attaches to an instance that is already running; if there is none,
        // the caller gets null.
        if (o == null)
            try { o = Marshal.GetActiveObject("AlibreX.AutomationHook"); }
            catch { return null; }
        return Get(o, "Root");
    }

    /// <summary>
    /// Returns the first interface member, in ifaces order, that has the name and whose interface o
    /// implements; methods match by name alone, so the first overload wins, and DeclaredOnly hides
    /// members inherited from base interfaces. If no match is found, it throws with the name in the
    /// message.
    /// </summary>
    static MemberInfo Find(object o, string name, bool prop)
    {
        foreach (Type it in ifaces)
        {
            MemberInfo m = prop
                ? (MemberInfo)it.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                : it.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name);
            if (m != null && it.IsInstanceOfType(o)) return m;
        }
        throw new Exception("AlibreX: " + name);
    }

    /// <summary>
    /// Reflection wraps errors thrown by the member in TargetInvocationException; passing on the
    /// inner one shows callers the error the hook raised.
    /// </summary>
    static Exception Innen(Exception e)
    { return e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; }

    public static object Get(object o, string n)
    { try { return ((PropertyInfo)Find(o, n, true)).GetValue(o, null); } catch (Exception x) { throw Innen(x); } }
    public static void Set(object o, string n, object v)
    { try { ((PropertyInfo)Find(o, n, true)).SetValue(o, v, null); } catch (Exception x) { throw Innen(x); } }
    /// <summary>
    /// Arguments go through unchanged, so their count and types must fit the first method found by
    /// that name.
    /// </summary>
    public static object Call(object o, string n, params object[] a)
    { try { return ((MethodInfo)Find(o, n, false)).Invoke(o, a); } catch (Exception x) { throw Innen(x); } }

    /// <summary>
    /// Sums nothing: it keeps the largest single process, for example 3221225472 bytes gives 3072,
    /// and returns 0 when no such process runs.
    /// </summary>
    public static int SpeicherMB()
    {
        long max = 0;
        foreach (Process p in Process.GetProcessesByName("Alibre Design"))
        {
            // Refresh drops cached process data so each call reads current memory; a process that
            // exits midway is skipped.
            try { p.Refresh(); max = Math.Max(max, p.PrivateMemorySize64); } catch { }
        }
        return (int)(max / (1024 * 1024));
    }
}

/// <summary>
/// Owns one opened document from the constructor until Dispose, which calls Close with false and
/// ignores its errors.
/// </summary>
class AlibreSitzung : IDisposable
{
    object sitzung, prm;
    /// <summary>
    /// Parameter name to type text, filled once in the constructor and used to choose the unit
    /// conversion in Rechne.
    /// </summary>
    readonly Dictionary<string, string> typen = new Dictionary<string, string>();
    /// <summary>
    /// Feature name to the distinct first cells of the rows where that feature reported an error,
    /// sorted by ordinal order and kept across Rechne calls.
    /// </summary>
    public readonly SortedDictionary<string, List<string>> Fehler = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);

    /// <summary>
    /// SaveAs runs straight after opening, so later parameter changes land in the target copy; if
    /// any step after the open fails, the document is closed before the error is rethrown.
    /// </summary>
    public AlibreSitzung(object root, string quelle, string zordner, string zname)
    {
        sitzung = AX.Call(root, "OpenFileEx", quelle, false);
        try
        {
            AX.Call(sitzung, "SaveAs", zordner, zname);
            prm = AX.Get(sitzung, "Parameters");
            int n = Convert.ToInt32(AX.Get(prm, "Count"));
            for (int i = 0; i < n; i++)
            {
                object p = AX.Call(prm, "Item", i);
                typen[(string)AX.Get(p, "Name")] = AX.Get(p, "ParameterType").ToString();
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// The row's values are written in one parameter transaction and read back once it is closed.
    /// Distances go in as cm and angles as radians: 12.5 mm is written as 1.25, and a read-back
    /// 1.25 becomes 12.5 again.
    /// </summary>
    public Dictionary<string, double> Rechne(List<string> kopf, List<object> zeile, List<string> namen)
    {
        AX.Call(prm, "OpenParameterTransaction");
        try
        {
            // Values start at column 0, the primary parameter; a thread name there doesn't parse and
            // is skipped. Cells beyond the row length are ignored.
            for (int sp = 0; sp < kopf.Count && sp < zeile.Count; sp++)
            {
                string nm = kopf[sp];
                // Thread columns, M_ columns and headers that are not parameters of this document
                // are left untouched.
                if (Step.GewSp.Contains(nm) || nm.StartsWith("M_") || !typen.ContainsKey(nm)) continue;
                double v;
                if (!double.TryParse(H.Str(zeile[sp]), System.Globalization.NumberStyles.Float, H.IC, out v)) continue;
                if (typen[nm] == "AD_DISTANCE") v /= 10;              // mm -> cm
                else if (typen[nm] == "AD_ANGLE") v = v * Math.PI / 180;
                AX.Set(AX.Call(prm, "Item", nm), "Value", v);
            }
        }
        catch
        {
            // Errors from the cancel are swallowed, so the caller sees the error that broke the
            // transaction.
            try { AX.Call(prm, "CancelParameterTransaction"); } catch { }
            throw;
        }
        // The transaction is closed only when every value was set.
        AX.Call(prm, "CloseParameterTransaction");

        // Each row is recorded at most once per feature, keyed by its first cell.
        if ((bool)AX.Get(sitzung, "HasErrors"))
        {
            object fs = AX.Get(sitzung, "Features");
            int fn = Convert.ToInt32(AX.Get(fs, "Count"));
            for (int fi = 0; fi < fn; fi++)
            {
                object f = AX.Call(fs, "Item", fi);
                if (!(bool)AX.Get(f, "HasError")) continue;
                string fname = (string)AX.Get(f, "Name");
                if (!Fehler.ContainsKey(fname)) Fehler[fname] = new List<string>();
                string zeil = H.Str(zeile[0]);
                if (!Fehler[fname].Contains(zeil)) Fehler[fname].Add(zeil);
            }
        }
        Dictionary<string, double> o = new Dictionary<string, double>();
        foreach (string nm in namen)
        {
            // Every name in namen must be a parameter read in the constructor, because typen is
            // indexed directly below.
            double v = Convert.ToDouble(AX.Get(AX.Call(prm, "Item", nm), "Value"));
            if (typen[nm] == "AD_DISTANCE") v *= 10;              // cm -> mm
            else if (typen[nm] == "AD_ANGLE") v = v * 180 / Math.PI;
            o[nm] = v;
        }
        return o;
    }

    public void Dispose()
    {
        // Nulling the field makes a second Dispose do nothing.
        if (sitzung != null)
        {
            try { AX.Call(sitzung, "Close", false); } catch { }
            sitzung = null;
        }
    }
}
