// Stand-in for Windows' WMI (System.Management) on machines without it. It answers the one
// query form the scanner asks, over Win32_Process, from this machine's processes and /proc.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObject
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ManagementObject(int pid, string name, string cmd) { props["ProcessId"] = (uint)pid; props["Name"] = name; props["CommandLine"] = cmd; }
        public object this[string name] { get { return props[name]; } }
    }

    public sealed class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator<ManagementObject> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return rows.GetEnumerator(); }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Form = new Regex(@"^SELECT [\w, ]+ FROM Win32_Process WHERE Name='[^']*'( OR Name='[^']*')*$", RegexOptions.IgnoreCase);
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            // Any query outside this one form throws NotSupportedException here, while real WMI
            // runs any valid WQL query over any class.
            if (!Form.IsMatch(query)) throw new NotSupportedException("Nieobsługiwane zapytanie WMI: " + query);
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(query, "Name='([^']*)'", RegexOptions.IgnoreCase)) names.Add(m.Groups[1].Value);
            List<ManagementObject> rows = new List<ManagementObject>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string name = p.ProcessName + ".exe";
                    if (!names.Contains(name)) continue;
                    rows.Add(new ManagementObject(p.Id, name, CommandLine(p.Id)));
                }
                catch { }
            }
            return new ManagementObjectCollection(rows);
        }

        private static string CommandLine(int pid)
        {
            StringBuilder cmd = new StringBuilder();
            // The command line is rebuilt from the /proc arguments, joined by spaces with any
            // argument that holds a space quoted, so it can differ from the exact string real WMI
            // returns.
            foreach (string a in File.ReadAllText("/proc/" + pid + "/cmdline").Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (cmd.Length > 0) cmd.Append(' ');
                cmd.Append(a.Contains(" ") ? "\"" + a + "\"" : a);
            }
            return cmd.ToString();
        }

        public void Dispose() { }
    }
}
