// A plain stand-in of Alibre Design's automation (AlibreX), for running LibPilot where Alibre
// Design, a CAD system for Windows, can't run. It is no CAD system: it reads a part's STEP_DATA
// stream, holds its parameters, recomputes their equations and marks features whose parameters
// are 0 or less as failed. The interfaces declare exactly the members that LibPilot's AX calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace AlibreX
{
    public enum ADParameterType { AD_DISTANCE, AD_ANGLE }

    public interface IAutomationHook { object Root { get; } }

    public interface IADRoot { object OpenFileEx(string path, bool readOnly); }

    public interface IADSession
    {
        void SaveAs(string folder, string name);
        void Close(bool save);
        object Parameters { get; }
        bool HasErrors { get; }
        object Features { get; }
    }

    public interface IADParameters
    {
        int Count { get; }
        object Item(object index);
        void OpenParameterTransaction();
        void CloseParameterTransaction();
        void CancelParameterTransaction();
    }

    public interface IADParameter
    {
        string Name { get; }
        ADParameterType ParameterType { get; }
        double Value { get; set; }
    }

    public interface IADFeatures
    {
        int Count { get; }
        object Item(object index);
    }

    public interface IADFeature
    {
        string Name { get; }
        bool HasError { get; }
    }

    public class AutomationHook : IAutomationHook
    {
        public object Root { get { return new Root(); } }
    }

    class Root : IADRoot
    {
        public object OpenFileEx(string path, bool readOnly) { return new Session(File.ReadAllBytes(path)); }
    }

    class Session : IADSession
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly byte[] datei;
        readonly Parameters parameter = new Parameters();
        readonly Features features = new Features();

        public Session(byte[] datei)
        {
            this.datei = datei;
            string step;
            using (RootStorage root = RootStorage.Open(new MemoryStream(datei, false)))
            using (CfbStream s = root.OpenStream("STEP_DATA"))
            using (StreamReader r = new StreamReader(s, Latin1))
                step = r.ReadToEnd();
            var nachNummer = new Dictionary<string, Parameter>();
            foreach (Match m in Regex.Matches(step, @"#(\d+)=([A-Z_]+)\((.*?)\);", RegexOptions.Singleline))
            {
                string typ = m.Groups[2].Value;
                List<string> f = Felder(m.Groups[3].Value);
                if (typ == "DOUBLEPARAMETER" || typ == "ANGLEPARAMETER")
                {
                    var p = new Parameter
                    {
                        Name = Text(f[0]),
                        Gleichung = Text(f[1]),
                        ParameterType = typ == "ANGLEPARAMETER" ? ADParameterType.AD_ANGLE : ADParameterType.AD_DISTANCE,
                        Value = double.Parse(f[11].Trim(), CultureInfo.InvariantCulture)
                    };
                    parameter.Liste.Add(p);
                    nachNummer[m.Groups[1].Value] = p;
                }
                else if (typ.EndsWith("OPERATION"))
                    features.Liste.Add(new Feature { Name = Text(f[0]), Verweise = Regex.Matches(m.Groups[3].Value, @"#(\d+)").Cast<Match>().Select(x => x.Groups[1].Value).ToList(), Parameter = nachNummer });
            }
        }

        // Splits an argument list at its top-level commas.
        static List<string> Felder(string args)
        {
            var f = new List<string>();
            int tiefe = 0, start = 0;
            bool inQ = false;
            for (int i = 0; i < args.Length; i++)
            {
                char c = args[i];
                if (c == '\'') inQ = !inQ;
                else if (!inQ && c == '(') tiefe++;
                else if (!inQ && c == ')') tiefe--;
                else if (!inQ && c == ',' && tiefe == 0) { f.Add(args.Substring(start, i - start)); start = i + 1; }
            }
            f.Add(args.Substring(start));
            return f;
        }

        static string Text(string feld)
        {
            string t = feld.Trim();
            return t.Length >= 2 && t[0] == '\'' ? t.Substring(1, t.Length - 2).Replace("''", "'") : t;
        }

        /// <summary>
        /// This stub writes back the bytes it was opened with, so parameter values set since
        /// opening are not in the saved file, whereas AlibreX saves the part in its current state.
        /// </summary>
        public void SaveAs(string folder, string name) { File.WriteAllBytes(Path.Combine(folder, name + ".AD_PRT"), datei); }
        /// <summary>
        /// The body is empty here: the save flag is ignored and nothing is closed, unlike AlibreX,
        /// which closes the session.
        /// </summary>
        public void Close(bool save) { }
        public object Parameters { get { return parameter; } }
        public bool HasErrors { get { return features.Liste.Any(x => x.HasError); } }
        public object Features { get { return features; } }
    }

    class Parameter : IADParameter
    {
        public string Name { get; set; }
        public string Gleichung;
        public ADParameterType ParameterType { get; set; }
        public double Value { get; set; }
    }

    class Parameters : IADParameters
    {
        public readonly List<Parameter> Liste = new List<Parameter>();
        double[] gesichert;

        public int Count { get { return Liste.Count; } }

        public object Item(object index)
        {
            if (index is string name) return Liste.First(p => p.Name == name);
            return Liste[Convert.ToInt32(index)];
        }

        public void OpenParameterTransaction() { gesichert = Liste.Select(p => p.Value).ToArray(); }

        public void CancelParameterTransaction()
        {
            for (int i = 0; i < Liste.Count; i++) Liste[i].Value = gesichert[i];
        }

        // Each equation gets the current values in place of the parameter names; equations that
        // use other equations' results settle over repeated passes.
        public void CloseParameterTransaction()
        {
            var namen = Liste.OrderByDescending(p => p.Name.Length).ToList();
            for (int runde = 0; runde < Liste.Count; runde++)
                foreach (Parameter p in Liste.Where(x => x.Gleichung != ""))
                {
                    string ausdruck = p.Gleichung;
                    foreach (Parameter n in namen)
                        ausdruck = Regex.Replace(ausdruck, @"\b" + Regex.Escape(n.Name) + @"\b",
                            "(" + n.Value.ToString("R", CultureInfo.InvariantCulture) + ")");
                    using (DataTable t = new DataTable())
                        p.Value = Convert.ToDouble(t.Compute(ausdruck, ""), CultureInfo.InvariantCulture);
                }
        }
    }

    class Feature : IADFeature
    {
        public string Name { get; set; }
        public List<string> Verweise;
        public Dictionary<string, Parameter> Parameter;

        public bool HasError
        {
            get { return Verweise.Any(v => Parameter.ContainsKey(v) && Parameter[v].Value <= 0); }
        }
    }

    class Features : IADFeatures
    {
        public readonly List<Feature> Liste = new List<Feature>();
        public int Count { get { return Liste.Count; } }

        public object Item(object index)
        {
            if (index is string name) return Liste.First(f => f.Name == name);
            return Liste[Convert.ToInt32(index)];
        }
    }
}
