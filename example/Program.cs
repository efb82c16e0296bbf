// The example host: starts the stand-in game as host with the plug-in loaded, then plays lines read from stdin.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same whatever the machine's locale.
    /// Text that isn't a number throws FormatException, which the loop below catches.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Main()
    {
        string dir = AppContext.BaseDirectory;
        // The handlers are hooked before Boot so that anything logged, chatted, reported or played
        // while the plug-in's Awake runs is already printed.
        ManualLogSource.Logged += (source, level, text) => Console.WriteLine($"[{level,-7}:{source,10}] {text}");
        HUDManager.ChatShown += line => Console.WriteLine("[chat] " + line);
        StandInGame.Reported += line => Console.WriteLine("[game] " + line);
        AudioSource.SoundStarted += (source, clip) =>
            Console.WriteLine($"[sound] {clip.name} from {source.name} at {source.transform.position}");

        StandInGame.Boot(Path.Combine(dir, "CybeNia.dll"), Path.Combine(dir, "config"));
        Console.WriteLine("[host] ready: landed on the moon, outside by the ship");

        string line;
        // ReadLine gives null at the end of input, which ends the host just as "quit" does.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            // w[0] always exists here because empty lines were skipped. Commands that need numbers
            // read w[1] and w[2] directly, so a line that is too short throws
            // IndexOutOfRangeException.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The lower-cased word is used only to match the land targets and in the terminal's
            // not-found message.
            string arg = w.Length > 1 ? w[1].ToLowerInvariant() : "";
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "quit": return;
                    case "wait": StandInGame.Wait(F(w[1])); break;
                    case "turn": Say(StandInGame.Turn(F(w[1])) ? Where() : "can't turn now"); break;
                    case "look": Say(StandInGame.Look(F(w[1]), F(w[2])) ? Where() : "can't look there now"); break;
                    case "walk": Say($"walked {StandInGame.Walk(F(w[1])):0.0} m; {Where()}"); break;
                    case "enter": Say(StandInGame.Enter() ? "inside the facility; " + Where() : "no way in from here"); break;
                    case "exit": Say(StandInGame.Exit() ? "outside by the main entrance; " + Where() : "not inside"); break;
                    case "grab":
                        GrabbableObject got = StandInGame.Grab();
                        // Converting a Unity object to bool treats a destroyed object as false,
                        // not only null.
                        Say(got ? "holding " + got.itemProperties.itemName : "nothing in reach");
                        break;
                    case "use": Say(StandInGame.Use() ? "used the held item" : "holding nothing"); break;
                    case "scan":
                        var seen = StandInGame.Scan();
                        Say(seen.Count == 0 ? "scan: nothing" : "scan:\n  " + string.Join("\n  ", seen));
                        break;
                    // 1 and 3 are the levelID values the content setup gives Vale and the Company.
                    // The when clauses are tried in order, so a bare or unknown "land" falls
                    // through to the usage hint.
                    case "land" when arg == "moon": StandInGame.Land(1); Say(Where()); break;
                    case "land" when arg == "company": StandInGame.Land(3); Say(Where()); break;
                    case "land": Say("land moon | land company"); break;
                    case "leave": StandInGame.Leave(); break;
                    // The page word is passed in its original case. A null result means no page
                    // matched, and the message then shows the lower-cased word.
                    case "terminal": Say(StandInGame.Terminal(w.Length > 1 ? w[1] : "") ?? $"[no page called '{arg}']"); break;
                    // Any line that isn't a command, including one that starts with "/", goes to
                    // chat exactly as typed.
                    default: StandInGame.Chat(line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Say("couldn't read that line: " + e.Message);
            }
        }
    }

    static void Say(string text) => Console.WriteLine("[host] " + text);

    static string Where()
    {
        // The yaw comes from eulerAngles, so it is reported between 0 and 360 degrees.
        Transform t = StandInGame.Local.transform;
        return $"at {t.position}, facing {t.eulerAngles.y:0}°";
    }
}
