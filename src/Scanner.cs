/*
 * Scans a Windows machine for signs of Minecraft cheat clients and collects them as leveled
 * findings. Scanner.Run executes fixed steps in order. FindGame locates the running Java game
 * processes and game directories, and those results feed the module scan, the raw memory scan and
 * the mod scan. Later steps inspect running processes, Prefetch and BAM execution history, user
 * folders and service state. Every step reports through Add, which drops repeated category and
 * text pairs, and Step turns an exception into a level 0 finding so the remaining steps still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace DravaTro
{
    /// <summary>
    /// One scan result: a level, a category shown to the user and the message text. The code uses 0
    /// for informational notes, 1 for suspicious signs and 2 for direct cheat matches, and Verdict
    /// takes the maximum.
    /// </summary>
    public sealed class Finding
    {
        public int Level;
        public string Cat, Text;
        public Finding(int level, string cat, string text) { Level = level; Cat = cat; Text = text; }
    }

    /// <summary>
    /// Pairs a lowercase needle with the label reported on a match and the level it is recorded at.
    /// Needles must be lowercase because every matcher lowercases the searched text first.
    /// </summary>
    public sealed class Sig
    {
        public string Needle, Label;
        public int Level;
        public Sig(string needle, string label, int level) { Needle = needle; Label = label; Level = level; }
    }

    public static class Sigs
    {
        /// <summary>
        /// Matched by MatchName against file, process, window and history names. Order matters: the
        /// first entry that matches wins, so a text containing two needles is reported under the
        /// earlier one.
        /// </summary>
        public static readonly Sig[] Names = new Sig[] {
            new Sig("vape", "Vape", 2),
            new Sig("vapelite", "Vape Lite", 2),
            new Sig("doomsday", "Doomsday", 2),
            new Sig("ventura", "Ventura", 2),
            new Sig("slinky", "Slinky", 2),
            new Sig("whiteout", "Whiteout", 2),
            new Sig("driplite", "Drip Lite", 2),
            new Sig("drip lite", "Drip Lite", 2),
            new Sig("meteor-client", "Meteor Client", 2),
            new Sig("meteorclient", "Meteor Client", 2),
            new Sig("wurst", "Wurst", 2),
            new Sig("liquidbounce", "LiquidBounce", 2),
            new Sig("aristois", "Aristois", 2),
            new Sig("bleachhack", "BleachHack", 2),
            new Sig("thunderhack", "ThunderHack", 2),
            new Sig("rusherhack", "RusherHack", 2),
            new Sig("futureclient", "Future", 2),
            new Sig("konas", "Konas", 2),
            new Sig("novoline", "Novoline", 2),
            new Sig("impactinstaller", "Impact", 2),
            new Sig("sigmaclient", "Sigma", 2),
            new Sig("prestigeclient", "Prestige", 2),
            new Sig("argonclient", "Argon", 2),
            new Sig("skligga", "Skligga", 2),
            new Sig("mathax", "MatHax", 2),
            new Sig("boze", "Boze", 2),
            new Sig("autoclicker", "Autoclicker", 2),
            new Sig("auto clicker", "Autoclicker", 2),
            new Sig("opautoclicker", "OP Auto Clicker", 2),
            new Sig("gsautoclicker", "GS Auto Clicker", 2),
            new Sig("xray", "X-Ray", 1),
            new Sig("freecam", "Freecam", 1),
            new Sig("baritone", "Baritone", 1),
            new Sig("processhacker", "Process Hacker", 1),
            new Sig("process hacker", "Process Hacker", 1),
            new Sig("systeminformer", "System Informer", 1),
            new Sig("cheatengine", "Cheat Engine", 1),
            new Sig("cheat engine", "Cheat Engine", 1),
            new Sig("injector", "Injector", 1),
            new Sig("jnativehook", "JNativeHook", 1)
        };

        /// <summary>
        /// Returns the first Names entry whose needle occurs with no letter directly before or
        /// after it, or null. Digits and punctuation count as boundaries, so "my-xray2.exe" matches
        /// xray but "myxray" does not. For "vapelite.exe" the "vape" hit at 0 is rejected because
        /// 'l' follows; the later "vapelite" entry ends before '.' and matches.
        /// </summary>
        public static Sig MatchName(string text)
        {
            string t = text.ToLowerInvariant();
            foreach (Sig s in Names)
            {
                int start = 0;
                while (true)
                {
                    int i = t.IndexOf(s.Needle, start, StringComparison.Ordinal);
                    if (i < 0) break;
                    int end = i + s.Needle.Length;
                    bool l = i == 0 || !char.IsLetter(t[i - 1]);
                    bool r = end >= t.Length || !char.IsLetter(t[end]);
                    if (l && r) return s;
                    // Retry one character further on, so a properly bounded occurrence after a
                    // rejected one is still found.
                    start = i + 1;
                }
            }
            return null;
        }

        /// <summary>
        /// Matched as plain substrings, with no boundary check, against lowercased jar entry paths,
        /// so a package prefix like net/wurstclient hits every class under it. Several entries
        /// share a label, and ScanJar reports each label once per jar.
        /// </summary>
        public static readonly Sig[] Jar = new Sig[] {
            new Sig("meteordevelopment/meteorclient", "Meteor Client", 2),
            new Sig("net/wurstclient", "Wurst", 2),
            new Sig("net/ccbluex/liquidbounce", "LiquidBounce", 2),
            new Sig("thunderhack", "ThunderHack", 2),
            new Sig("bleachhack", "BleachHack", 2),
            new Sig("rusherhack", "RusherHack", 2),
            new Sig("me/earth/earthhack", "3arthh4ck", 2),
            new Sig("me/earth/phobos", "Phobos", 2),
            new Sig("me/zeroeightsix/kami", "KAMI", 2),
            new Sig("com/lambda/client", "Lambda", 2),
            new Sig("me/deftware", "Aristois", 2),
            new Sig("aristois", "Aristois", 2),
            new Sig("impactclient", "Impact", 2),
            new Sig("dev/boze", "Boze", 2),
            new Sig("mathax", "MatHax", 2),
            new Sig("doomsday", "Doomsday", 2),
            new Sig("net/futureclient", "Future", 2),
            new Sig("com/konasclient", "Konas", 2),
            new Sig("skligga", "Skligga", 2),
            new Sig("coffee/client", "Coffee", 2),
            new Sig("autoclicker", "Autoclicker", 2),
            new Sig("killaura", "KillAura", 2),
            new Sig("crystalaura", "CrystalAura", 2),
            new Sig("aimassist", "AimAssist", 2),
            new Sig("triggerbot", "TriggerBot", 2),
            new Sig("baritone/", "Baritone", 1),
            new Sig("xray", "X-Ray", 1),
            new Sig("freecam", "Freecam", 1)
        };

        /// <summary>
        /// Searched in the game's memory, ASCII case-insensitive. Each needle needs at least two
        /// bytes because Memory indexes needles by their first two bytes. Level 1 needles are only
        /// reported as a group.
        /// </summary>
        public static readonly Sig[] Memory = new Sig[] {
            new Sig("meteordevelopment/meteorclient", "Meteor Client", 2),
            new Sig("net/wurstclient", "Wurst", 2),
            new Sig("ccbluex/liquidbounce", "LiquidBounce", 2),
            new Sig("thunderhack", "ThunderHack", 2),
            new Sig("bleachhack", "BleachHack", 2),
            new Sig("rusherhack", "RusherHack", 2),
            new Sig("doomsdayclient", "Doomsday", 2),
            new Sig("doomsday", "Doomsday", 1),
            new Sig("vape.gg", "Vape", 2),
            new Sig("vapelite", "Vape Lite", 2),
            new Sig("vape v4", "Vape V4", 2),
            new Sig("venturaclient", "Ventura", 2),
            new Sig("aristois", "Aristois", 2),
            new Sig("futureclient", "Future", 2),
            new Sig("impactclient", "Impact", 2),
            new Sig("me/earth/earthhack", "3arthh4ck", 2),
            new Sig("killaura", "KillAura", 1),
            new Sig("crystalaura", "CrystalAura", 1),
            new Sig("aimassist", "AimAssist", 1),
            new Sig("triggerbot", "TriggerBot", 1),
            new Sig("autototem", "AutoTotem", 1)
        };

        /// <summary>
        /// Pairs of folder name and label; such a folder directly inside a game directory is
        /// recorded at level 1.
        /// </summary>
        public static readonly string[][] Folders = new string[][] {
            new string[] { "meteor-client", "Meteor Client" },
            new string[] { "wurst", "Wurst" },
            new string[] { "LiquidBounce", "LiquidBounce" },
            new string[] { "ThunderHack", "ThunderHack" },
            new string[] { "bleachhack", "BleachHack" },
            new string[] { "Impact", "Impact" },
            new string[] { "Future", "Future" },
            new string[] { "rusherhack", "RusherHack" },
            new string[] { "aristois", "Aristois" },
            new string[] { "mathax", "MatHax" },
            new string[] { "boze", "Boze" }
        };
    }

    /// <summary>
    /// Runs all checks once and accumulates results in Findings. seen keeps its keys across calls,
    /// so a second Run on the same instance would skip every message already recorded.
    /// </summary>
    public sealed class Scanner
    {
        /// <summary>
        /// Receives the step name and percentage before each step, and once more at 100 when Run
        /// finishes.
        /// </summary>
        private readonly Action<string, int> progress;
        public readonly List<Finding> Findings = new List<Finding>();
        /// <summary>
        /// Keys of recorded findings, category and text joined with '|', compared ignoring case.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Scanner(Action<string, int> progress) { this.progress = progress; }

        /// <summary>
        /// Records a finding unless the same category and text were already recorded. The duplicate
        /// check uses the full text before it is cut to 600 characters plus "...". Two long
        /// messages that differ only after character 600 are therefore both kept.
        /// </summary>
        private void Add(int level, string cat, string text)
        {
            string key = cat + "|" + text;
            if (!seen.Add(key)) return;
            if (text.Length > 600) text = text.Substring(0, 600) + "...";
            Findings.Add(new Finding(level, cat, text));
        }

        /// <summary>
        /// Reports progress, then runs the step. An exception becomes a level 0 finding in category
        /// Błąd with the step name and message, and Run goes on to the next step.
        /// </summary>
        private void Step(string name, int percent, Action a)
        {
            progress(name, percent);
            try { a(); } catch (Exception e) { Add(0, "Błąd", name + ": " + e.Message); }
        }

        /// <summary>
        /// The order matters: FindGame fills pids and modDirs, which the module, memory and mod
        /// steps read. If FindGame fails partway, those steps use whatever it collected. With no
        /// pids, the module and memory steps do nothing.
        /// </summary>
        public void Run()
        {
            List<int> pids = new List<int>();
            HashSet<string> modDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Step("Szukam uruchomionego Minecrafta", 5, delegate { FindGame(pids, modDirs); });
            Step("Sprawdzam biblioteki wczytane do gry", 15, delegate { foreach (int pid in pids) Modules(pid); });
            Step("Skanuję pamięć gry", 25, delegate { foreach (int pid in pids) Memory(pid); });
            Step("Sprawdzam mody", 60, delegate { Mods(modDirs); });
            Step("Sprawdzam uruchomione programy", 72, Processes);
            Step("Sprawdzam historię uruchamianych programów", 80, History);
            Step("Sprawdzam pobrane pliki", 90, UserFiles);
            Step("Sprawdzam usługi systemu", 96, SystemState);
            progress("Gotowe", 100);
        }

        /// <summary>
        /// Highest level among all findings, or 0 when there are none.
        /// </summary>
        public int Verdict()
        {
            int v = 0;
            foreach (Finding f in Findings) if (f.Level > v) v = f.Level;
            return v;
        }

        /// <summary>
        /// Queries WMI for java.exe and javaw.exe, picks which of them are the game, records each
        /// PID with its start time, collects game directories and flags unusual JVM options. The
        /// roaming .minecraft folder is always added, so the mod scan has a directory even when no
        /// game runs.
        /// </summary>
        private void FindGame(List<int> pids, HashSet<string> modDirs)
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            modDirs.Add(Path.Combine(appdata, ".minecraft"));

            List<object[]> procs = new List<object[]>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process WHERE Name='javaw.exe' OR Name='java.exe'"))
            {
                foreach (ManagementObject mo in s.Get())
                {
                    // CommandLine can be null; the empty string keeps IsGame and Args from
                    // failing.
                    string cmd = mo["CommandLine"] as string ?? "";
                    procs.Add(new object[] { Convert.ToInt32(mo["ProcessId"]), cmd });
                }
            }

            // Prefer the JVM that was actually started as Minecraft (has --gameDir,
            // LWJGL or game class names) over e.g. the launcher's own javaw.exe.
            bool anyGame = false;
            // If no command line looks like the game, anyGame stays false and every Java process
            // is taken.
            foreach (object[] p in procs) if (IsGame((string)p[1])) anyGame = true;

            foreach (object[] p in procs)
            {
                int pid = (int)p[0];
                string cmd = (string)p[1];
                if (anyGame && !IsGame(cmd)) continue;

                pids.Add(pid);
                try
                {
                    Process pr = Process.GetProcessById(pid);
                    // StartTime can throw for a process that exited or can't be queried; the catch
                    // records the PID without a time.
                    Add(0, "Gra", "Proces Minecrafta (PID " + pid + ") działa od " + pr.StartTime.ToString("dd.MM.yyyy HH:mm:ss"));
                }
                catch { Add(0, "Gra", "Proces Minecrafta (PID " + pid + ")"); }

                // Mods later looks for a mods folder and client config folders inside each
                // collected directory.
                string gameDir = Arg(cmd, "--gameDir");
                if (gameDir != null) modDirs.Add(gameDir);

                foreach (string a in Args(cmd))
                {
                    string l = a.ToLowerInvariant();
                    // Prefixes are tested on the lowercased token. Substring(11) removes the 11
                    // characters of "-javaagent:" from the original token, so the agent path keeps
                    // its casing. Agents mentioning authlib are level 0, others level 1.
                    if (l.StartsWith("-javaagent:"))
                        Add(l.Contains("authlib") ? 0 : 1, "Start gry", "Gra uruchomiona z agentem Javy: " + a.Substring(11));
                    else if (l.StartsWith("-xbootclasspath") || l.StartsWith("-agentlib:") || l.StartsWith("-agentpath:"))
                        Add(1, "Start gry", "Nietypowy parametr uruchomienia: " + a);
                }
            }
            if (pids.Count == 0)
                Add(1, "Gra", "Minecraft nie jest uruchomiony. Skan pamięci i wstrzykniętych bibliotek został pominięty. Włącz grę, wejdź na serwer i sprawdź jeszcze raz.");
        }

        /// <summary>
        /// True when the lowercased command line mentions minecraft, --gamedir, the net.fabricmc or
        /// cpw.mods packages, or lwjgl.
        /// </summary>
        private static bool IsGame(string cmd)
        {
            string l = cmd.ToLowerInvariant();
            return l.Contains("minecraft") || l.Contains("--gamedir") || l.Contains("net.fabricmc") || l.Contains("cpw.mods") || l.Contains("lwjgl");
        }

        /// <summary>
        /// Splits a command line on spaces outside double quotes. Quotes toggle the quoted state
        /// and are dropped, backslashes stay, and runs of spaces give no empty tokens. For example,
        /// java "-Dx=a b" --gameDir "C:\Games\mc" yields java, -Dx=a b, --gameDir and C:\Games\mc.
        /// Only the space character separates tokens.
        /// </summary>
        private static List<string> Args(string cmd)
        {
            List<string> args = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quote = false;
            foreach (char c in cmd)
            {
                if (c == '"') { quote = !quote; continue; }
                if (c == ' ' && !quote) { if (cur.Length > 0) { args.Add(cur.ToString()); cur.Length = 0; } continue; }
                cur.Append(c);
            }
            if (cur.Length > 0) args.Add(cur.ToString());
            return args;
        }

        /// <summary>
        /// Returns the token after the first token equal to name, ignoring case, or null. The loop
        /// stops one short of the end, so a name that is the last token yields null. The command
        /// line is split again on every call.
        /// </summary>
        private static string Arg(string cmd, string name)
        {
            List<string> a = Args(cmd);
            for (int i = 0; i < a.Count - 1; i++)
                if (a[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return a[i + 1];
            return null;
        }

        /// <summary>
        /// True when a signer certificate can be read from the file's signature; any exception,
        /// such as for an unsigned or unreadable file, yields false.
        /// </summary>
        private static bool IsSigned(string file)
        {
            try { X509Certificate.CreateFromSignedFile(file); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Lists the modules loaded in the game process and reports those matching Names, plus
        /// unsigned ones outside exempt places. A module is exempt when its path lies under the
        /// Java home, Windows or a program folder. It is also exempt when its file name starts with
        /// a listed library prefix, or its path contains a natives, runtime, jre or jdk folder.
        /// Only the remaining modules get the signature check.
        /// </summary>
        private void Modules(int pid)
        {
            Process p;
            // The process may have exited since FindGame; then nothing is reported for it.
            try { p = Process.GetProcessById(pid); } catch { return; }
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
            string home = "";
            // The Java home is two levels above the executable: for C:\java\jdk\bin\javaw.exe it
            // is C:\java\jdk. If MainModule can't be read, home stays empty and the Length test
            // skips the home check.
            try { home = Path.GetDirectoryName(Path.GetDirectoryName(p.MainModule.FileName)).ToLowerInvariant(); } catch { }
            // Missing environment variables become "?" so the lowercasing and StartsWith below
            // never see null.
            string[] trusted = new string[] {
                win, Environment.GetEnvironmentVariable("ProgramFiles") ?? "?", Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "?",
                Environment.GetEnvironmentVariable("ProgramData") ?? "?", Environment.GetEnvironmentVariable("ProgramW6432") ?? "?"
            };
            // Compared with StartsWith on the lowercased file name, so lwjgl64.dll or jna12345.dll
            // are exempt.
            string[] trustedName = new string[] { "lwjgl", "glfw", "openal", "jemalloc", "jna", "jansi", "netty", "sqlite", "sapiwrapper",
                "discord", "graphics-hook", "text2speech", "oshi", "freetype", "harfbuzz", "zstd", "lz4" };

            int count = 0;
            foreach (ProcessModule m in p.Modules)
            {
                count++;
                string path = m.FileName ?? "";
                string pl = path.ToLowerInvariant();
                string file = Path.GetFileName(pl);

                // A name match is reported at its own level before any exemption, so a matching
                // DLL inside the Java folder is still reported.
                Sig named = Sigs.MatchName(file);
                if (named != null) { Add(named.Level, "Wstrzyknięcie", "W grze jest wczytana biblioteka " + named.Label + ": " + path); continue; }

                bool ok = home.Length > 0 && pl.StartsWith(home);
                foreach (string t in trusted) if (pl.StartsWith(t.ToLowerInvariant())) ok = true;
                foreach (string t in trustedName) if (file.StartsWith(t)) ok = true;
                // Substring tests on the whole lowercased path; "\natives" also matches any folder
                // whose name starts with natives.
                if (pl.Contains("\\natives") || pl.Contains("\\runtime\\") || pl.Contains("\\jre") || pl.Contains("\\jdk")) ok = true;
                if (ok) continue;

                if (!IsSigned(path))
                    Add(1, "Wstrzyknięcie", "Niepodpisana biblioteka wczytana do gry spoza Javy i systemu: " + path);
            }
            Add(0, "Gra", "Biblioteki wczytane do procesu " + pid + ": " + count);
        }

        /// <summary>
        /// Win32 imports for reading another process's memory. A handle from OpenProcess must be
        /// passed to CloseHandle, which Memory does in its finally block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        private static extern IntPtr VirtualQueryEx(IntPtr h, IntPtr addr, out MBI mbi, IntPtr len);
        [DllImport("kernel32.dll")]
        private static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr read);
        /// <summary>
        /// Milliseconds since system start; SystemState derives the boot time from it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Mirrors the 64-bit MEMORY_BASIC_INFORMATION layout; Align1 and Align2 fill the padding
        /// after AllocationProtect and at the end. VirtualQueryEx gets Marshal.SizeOf of this
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MBI
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect, Align1;
            public IntPtr RegionSize;
            public uint State, Protect, Type, Align2;
        }

        /// <summary>
        /// Reads committed, readable regions of the game process in 1 MiB chunks and marks which
        /// Memory needles occur, ASCII case-insensitive. Needles are indexed by their first two
        /// lowercased bytes, so each byte position costs one table lookup. The scan stops once
        /// every needle is found, the address range ends or 12 GiB have been read.
        /// </summary>
        private void Memory(int pid)
        {
            // 0x0400, 0x0010 and 0x0008 are PROCESS_QUERY_INFORMATION, PROCESS_VM_READ and
            // PROCESS_VM_OPERATION, the rights VirtualQueryEx and ReadProcessMemory need.
            IntPtr h = OpenProcess(0x0400 | 0x0010 | 0x0008, false, pid);
            if (h == IntPtr.Zero)
            {
                Add(1, "Pamięć", "Nie udało się otworzyć pamięci gry (PID " + pid + "). Uruchom DravaTro jako administrator.");
                return;
            }

            Sig[] sigs = Sigs.Memory;
            byte[][] needles = new byte[sigs.Length][];
            bool[] first = new bool[65536];
            List<int>[] byFirst = new List<int>[65536];
            for (int i = 0; i < sigs.Length; i++)
            {
                needles[i] = Encoding.ASCII.GetBytes(sigs[i].Needle);
                // Key from the first two bytes: "vape.gg" starts with 'v' (0x76) and 'a' (0x61),
                // giving 0x7661. Needles can share a key, such as "doomsdayclient" and "doomsday",
                // so byFirst holds a list.
                int k = (needles[i][0] << 8) | needles[i][1];
                first[k] = true;
                if (byFirst[k] == null) byFirst[k] = new List<int>();
                byFirst[k].Add(i);
            }
            byte[] lower = new byte[256];
            // Lowercase table that folds only A to Z; all other byte values map to themselves.
            for (int i = 0; i < 256; i++) lower[i] = (byte)(i >= 'A' && i <= 'Z' ? i - 'A' + 'a' : i);
            bool[] found = new bool[sigs.Length];
            // left counts needles not yet found; at zero it ends both read loops early.
            int left = sigs.Length;

            byte[] buf = new byte[1 << 20];
            // Scanning starts at 0x10000 and stays below 0x7FFFFFFF0000; limit is 12 << 30 bytes,
            // i.e. 12 GiB read in total.
            long addr = 0x10000, total = 0;
            long limit = 12L << 30;
            int mbiSize = Marshal.SizeOf(typeof(MBI));
            try
            {
                while (addr < 0x7FFFFFFF0000L && total < limit && left > 0)
                {
                    MBI m;
                    if (VirtualQueryEx(h, (IntPtr)addr, out m, (IntPtr)mbiSize) == IntPtr.Zero) break;
                    long size = (long)m.RegionSize;
                    long baseA = (long)m.BaseAddress;
                    if (size <= 0) break;
                    // Only committed memory (State 0x1000, MEM_COMMIT) is read. Its protection
                    // must be set and be neither PAGE_NOACCESS (0x01) nor PAGE_GUARD (0x100).
                    bool readable = (m.State == 0x1000) && m.Protect != 0 && (m.Protect & (0x01 | 0x100)) == 0;
                    if (readable)
                    {
                        long off = 0;
                        while (off < size && left > 0)
                        {
                            int n = (int)Math.Min(buf.Length, size - off);
                            IntPtr got;
                            // A failed read gives up the rest of this region; the outer loop
                            // continues with the next one.
                            if (!ReadProcessMemory(h, (IntPtr)(baseA + off), buf, (IntPtr)n, out got)) break;
                            int len = (int)got.ToInt64();
                            if (len < 2) break;
                            total += len;
                            // a carries the previous lowered byte, so k at index i is the pair at
                            // positions i-1 and i.
                            int a = lower[buf[0]];
                            for (int i = 1; i < len; i++)
                            {
                                int b = lower[buf[i]];
                                int k = (a << 8) | b;
                                a = b;
                                if (!first[k]) continue;
                                foreach (int s in byFirst[k])
                                {
                                    if (found[s]) continue;
                                    byte[] nd = needles[s];
                                    int st = i - 1;
                                    // A needle that would run past this chunk is skipped here.
                                    // After a full chunk, the overlap below lets the next chunk
                                    // see it whole.
                                    if (st + nd.Length > len) continue;
                                    // The first two bytes already matched through the key, so
                                    // comparison starts at index 2.
                                    int ok = 2;
                                    while (ok < nd.Length && lower[buf[st + ok]] == nd[ok]) ok++;
                                    // found keeps each needle from decrementing left more than
                                    // once.
                                    if (ok == nd.Length) { found[s] = true; left--; }
                                }
                            }
                            // A short read means the region ended or stopped being readable, so
                            // the rest of the region is skipped.
                            if (len < n) break;
                            // After a full chunk, the next read starts Overlap bytes earlier. The
                            // longest needle, "meteordevelopment/meteorclient", has 30 bytes, so
                            // the step is 1048576 - 29 = 1048547.
                            off += (n == buf.Length ? n - Overlap(needles) : n);
                        }
                    }
                    // Advance past the region just queried, whether or not it was read.
                    addr = baseA + size;
                }
            }
            finally { CloseHandle(h); }

            // Level 2 hits are reported one by one. Level 1 hits are module names that may also
            // come from chat text: three or more give one level 1 finding, one or two only a level
            // 0 note.
            List<string> cheats = new List<string>();
            for (int i = 0; i < sigs.Length; i++)
            {
                if (!found[i]) continue;
                if (sigs[i].Level == 2) Add(2, "Pamięć", "W pamięci gry znaleziono ciąg \"" + sigs[i].Needle + "\" (" + sigs[i].Label + ")");
                else cheats.Add(sigs[i].Needle);
            }
            if (cheats.Count >= 3) Add(1, "Pamięć", "W pamięci gry są nazwy modułów cheatów: " + string.Join(", ", cheats.ToArray()));
            else if (cheats.Count > 0) Add(0, "Pamięć", "Pojedyncze słowa w pamięci gry (mogą pochodzić z czatu): " + string.Join(", ", cheats.ToArray()));
            // total >> 20 turns bytes read into whole MiB, rounded down.
            Add(0, "Pamięć", "Przeskanowano " + (total >> 20) + " MB pamięci procesu " + pid);
        }

        /// <summary>
        /// Returns the longest needle length minus one. It is recomputed on every call.
        /// </summary>
        private static int Overlap(byte[][] needles)
        {
            // overlap so a needle cut at chunk end can still be found
            int m = 0;
            for (int i = 0; i < needles.Length; i++) if (needles[i].Length > m) m = needles[i].Length;
            return m - 1;
        }

        /// <summary>
        /// Collects mods folders from the game directories and from launcher-like folders in
        /// roaming AppData, and reports client config folders in game directories. It then scans
        /// every jar directly inside each mods folder. dirs ignores case, so a folder reached from
        /// both sources by the same string is scanned once.
        /// </summary>
        private void Mods(HashSet<string> gameDirs)
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string gd in gameDirs)
            {
                string m = Path.Combine(gd, "mods");
                if (Directory.Exists(m)) dirs.Add(m);
                foreach (string[] f in Sigs.Folders)
                    if (Directory.Exists(Path.Combine(gd, f[0])))
                        Add(1, "Ślady", "Folder konfiguracji klienta " + f[1] + ": " + Path.Combine(gd, f[0]));
            }
            string[] launchers = new string[] { "minecraft", "launcher", "prism", "multimc", "modrinth", "curseforge", "lunar", "badlion", "feather", "gdlauncher", "atlauncher" };
            try
            {
                // A folder qualifies when its name starts with a dot, like .minecraft, or contains
                // a launcher name. Errors while listing AppData are ignored, which leaves only the
                // game directories' mods folders.
                foreach (string d in Directory.GetDirectories(appdata))
                {
                    string n = Path.GetFileName(d).ToLowerInvariant();
                    bool match = n.StartsWith(".");
                    foreach (string s in launchers) if (n.Contains(s)) match = true;
                    if (match)
                        FindMods(d, 0, dirs);
                }
            }
            catch { }

            foreach (string dir in dirs)
            {
                string[] jars;
                // Only jars directly in the folder are listed; an unreadable folder is skipped.
                try { jars = Directory.GetFiles(dir, "*.jar"); } catch { continue; }
                List<string> names = new List<string>();
                foreach (string jar in jars)
                {
                    names.Add(Path.GetFileName(jar));
                    ScanJar(jar);
                }
                // One level 0 summary per folder lists the jar names and their count.
                if (names.Count > 0) Add(0, "Mody", dir + " (" + names.Count + "): " + string.Join(", ", names.ToArray()));
            }
        }

        /// <summary>
        /// Depth-first search for folders named mods, from dir's children at depth 0 down to depth
        /// 4, which reaches mods folders five levels below dir. A found mods folder isn't entered,
        /// and the listed game-data folders are skipped. The search stops once the shared set holds
        /// more than 200 entries, checked only on entry, so one call can add a few beyond that.
        /// </summary>
        private void FindMods(string dir, int depth, HashSet<string> found)
        {
            if (depth > 4 || found.Count > 200) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { return; }
            foreach (string s in subs)
            {
                string n = Path.GetFileName(s).ToLowerInvariant();
                if (n == "mods") { found.Add(s); continue; }
                if (n == "assets" || n == "libraries" || n == "versions" || n == "saves" || n == "logs" || n == "cache" || n == "resourcepacks") continue;
                FindMods(s, depth + 1, found);
            }
        }

        /// <summary>
        /// Checks one jar three ways: its file name against Names, each entry path against the Jar
        /// substrings, and a root fabric.mod.json for listed mod ids.
        /// </summary>
        private void ScanJar(string jar)
        {
            string name = Path.GetFileName(jar);
            Sig named = Sigs.MatchName(name);
            if (named != null) Add(named.Level, "Mody", "Mod " + named.Label + ": " + jar);
            // Any failure while reading the archive, such as a corrupt zip, ends the entry scan
            // and becomes a level 1 finding. Findings already added for this jar remain.
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(jar))
                {
                    HashSet<string> hits = new HashSet<string>();
                    int count = 0;
                    foreach (ZipArchiveEntry e in z.Entries)
                    {
                        // At most 40000 entries are looked at; later ones are ignored.
                        if (++count > 40000) break;
                        string f = e.FullName.ToLowerInvariant();
                        // Paths under integration or compat folders are skipped, so compatibility
                        // code in an ordinary mod that names a cheat package isn't reported.
                        if (f.Contains("/integration/") || f.Contains("/compat/") || f.Contains("/compatibility/")) continue;
                        // hits is keyed by label, so each label is reported once per jar even when
                        // several entries or needles match it; the message names the first entry
                        // found.
                        foreach (Sig s in Sigs.Jar)
                            if (f.Contains(s.Needle) && hits.Add(s.Label))
                                Add(s.Level, "Mody", "W pliku " + name + " są klasy " + s.Label + " (" + e.FullName + "): " + jar);
                        // Only a fabric.mod.json at the archive root with an uncompressed size
                        // under 200000 bytes is read.
                        if (f == "fabric.mod.json" && e.Length < 200000)
                        {
                            using (StreamReader r = new StreamReader(e.Open()))
                            {
                                string txt = r.ReadToEnd().ToLowerInvariant();
                                // Ids are searched in the lowercased text with either no space or
                                // one space after the colon.
                                foreach (string mod in new string[] { "meteor-client", "wurst", "liquidbounce", "thunderhack", "bleachhack", "aristois", "mathax", "boze", "coffee-client" })
                                    if (txt.Contains("\"id\": \"" + mod + "\"") || txt.Contains("\"id\":\"" + mod + "\""))
                                        Add(2, "Mody", "Mod o identyfikatorze " + mod + ": " + jar);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Add(1, "Mody", "Nie udało się otworzyć pliku moda " + jar + " (" + e.Message + ")"); }
        }

        /// <summary>
        /// Matches each running process name against Names, and checks the main window title only
        /// for processes whose name didn't match. Title matches are always level 1, whatever the
        /// signature's level. The scanner's own process, and any whose name contains dravatro, is
        /// excluded from title matching.
        /// </summary>
        private void Processes()
        {
            foreach (Process p in Process.GetProcesses())
            {
                string n = "";
                // Processes that exit or deny access while being listed are skipped.
                try { n = p.ProcessName; } catch { continue; }
                Sig s = Sigs.MatchName(n);
                if (s != null) Add(s.Level, "Programy", "Uruchomiony program " + s.Label + ": " + n + ".exe");
                try
                {
                    string t = p.MainWindowTitle;
                    if (!string.IsNullOrEmpty(t) && s == null)
                    {
                        Sig w = Sigs.MatchName(t);
                        if (w != null && p.Id != Process.GetCurrentProcess().Id && !n.ToLowerInvariant().Contains("dravatro"))
                            Add(1, "Programy", "Okno o nazwie \"" + t + "\" (" + n + ".exe) pasuje do " + w.Label);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads two Windows execution records: Prefetch file names and BAM registry values.
        /// Prefetch names look like NAME.EXE-HASH, so after lowercasing, '.' and '-' act as
        /// boundaries for MatchName. The file's last write time is shown as the last run.
        /// </summary>
        private void History()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            // Any exception in this block, not only a denied folder listing, ends in the level 0
            // access message.
            try
            {
                string[] files = Directory.GetFiles(dir, "*.pf");
                foreach (string f in files)
                {
                    Sig s = Sigs.MatchName(Path.GetFileNameWithoutExtension(f));
                    if (s != null)
                        Add(s.Level, "Historia", "Uruchamiano program " + s.Label + " (" + Path.GetFileName(f) + "), ostatnio " +
                            File.GetLastWriteTime(f).ToString("dd.MM.yyyy HH:mm"));
                }
                // Fewer than 20 .pf files is treated as a possibly cleared folder and reported at
                // level 1.
                if (files.Length < 20)
                    Add(1, "Historia", "Folder Prefetch jest prawie pusty (" + files.Length + " plików). Mógł zostać wyczyszczony.");
            }
            catch { Add(0, "Historia", "Brak dostępu do folderu Prefetch (uruchom jako administrator)."); }

            // Errors while reading BAM, such as a missing key or denied access, are swallowed
            // without a finding.
            try
            {
                // BAM has one subkey per user SID under UserSettings; value names are executable
                // paths.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings"))
                {
                    if (root != null)
                        foreach (string sid in root.GetSubKeyNames())
                        using (RegistryKey k = root.OpenSubKey(sid))
                        {
                            if (k == null) continue;
                            foreach (string v in k.GetValueNames())
                            {
                                // Only the part after the last backslash is matched, so folder
                                // names in the path can't cause a match; the message shows the
                                // full value name.
                                int i = v.LastIndexOf('\\');
                                Sig s = Sigs.MatchName(i >= 0 ? v.Substring(i + 1) : v);
                                if (s == null) continue;
                                string time = "";
                                byte[] d = k.GetValue(v) as byte[];
                                // The first 8 bytes are read as a FILETIME and shown in local
                                // time; data that can't be converted leaves the time out.
                                if (d != null && d.Length >= 8)
                                    try { time = ", ostatnio " + DateTime.FromFileTime(BitConverter.ToInt64(d, 0)).ToString("dd.MM.yyyy HH:mm"); } catch { }
                                Add(s.Level, "Historia", "Uruchamiano program " + s.Label + ": " + v + time);
                            }
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches the names of top-level files and folders in Downloads, on the desktop and in the
        /// temp folder against Names. Each match is level 1 whatever the signature's level, and
        /// shows the last write time when it can be read.
        /// </summary>
        private void UserFiles()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (string dir in new string[] { Path.Combine(home, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetTempPath() })
            {
                string[] items;
                try { items = Directory.GetFileSystemEntries(dir); } catch { continue; }
                foreach (string f in items)
                {
                    Sig s = Sigs.MatchName(Path.GetFileName(f));
                    if (s == null) continue;
                    string d = "";
                    try { d = ", zmieniony " + File.GetLastWriteTime(f).ToString("dd.MM.yyyy HH:mm"); } catch { }
                    Add(1, "Pliki", "Plik lub folder pasujący do " + s.Label + ": " + f + d);
                }
            }
        }

        /// <summary>
        /// Reports listed Windows services that aren't running, then the boot time and OS version.
        /// A stopped SysMain is level 0 and the other three are level 1. A service that doesn't
        /// exist or can't be queried throws and is skipped.
        /// </summary>
        private void SystemState()
        {
            string[][] svcs = new string[][] {
                new string[] { "SysMain", "SysMain (Prefetch)" },
                new string[] { "PcaSvc", "Asystent zgodności programów" },
                new string[] { "DPS", "Usługa zasad diagnostyki" },
                new string[] { "EventLog", "Dziennik zdarzeń" }
            };
            foreach (string[] v in svcs)
            {
                try
                {
                    using (ServiceController c = new ServiceController(v[0]))
                        if (c.Status != ServiceControllerStatus.Running)
                            Add(v[0] == "SysMain" ? 0 : 1, "System", "Usługa " + v[1] + " jest wyłączona" +
                                (v[0] == "SysMain" ? " (historia uruchamianych programów może być niepełna)." : ". To częsty sposób ukrywania śladów."));
                }
                catch { }
            }
            // Boot time is now minus uptime: if GetTickCount64 returns 3600000, the machine
            // started one hour ago.
            DateTime boot = DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64());
            Add(0, "System", "Komputer włączony od " + boot.ToString("dd.MM.yyyy HH:mm") + ", " + Environment.OSVersion.VersionString);
        }
    }
}
