/*
 * Runs one full scan, printing each step's name with its percent as the scanner reports progress.
 * It then lists every finding with its level and category and prints a Polish verdict.
 */
using System;

namespace DravaTro
{
    public static class Program
    {
        public static void Main()
        {
            Scanner s = new Scanner(delegate(string name, int percent) { Console.WriteLine(percent + "% " + name); });
            s.Run();
            foreach (Finding f in s.Findings) Console.WriteLine("[" + f.Level + "] " + f.Cat + ": " + f.Text);
            string[] verdicts = new string[] {
                "Nie znaleziono śladów cheatów.",
                "Znaleziono podejrzane ślady. Sprawdź je, zanim ocenisz gracza.",
                "Znaleziono cheaty."
            };
            // Verdict's result picks one of the three messages, from no traces found, through
            // suspicious traces, to cheats found.
            Console.WriteLine("Werdykt: " + verdicts[s.Verdict()]);
        }
    }
}
