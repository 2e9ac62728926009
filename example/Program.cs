// The start: loads the real Plugin into a Host (two clients: host and guest) and plays the
// players' commands read from standard input, one per line. `help` lists them.
using System;
using System.Globalization;
using System.Linq;
using MivaRo.ScoutUtilityBelt.Example;
using Photon.Realtime;
using UnityEngine;

// The listed item IDs are literal text, not read from Host.Tools, so a change to the tools needs a
// matching change here.
const string Help = @"commands (client is host or guest):
  give <client> <itemID>       spawn a tool into the first free slot and the hand
                               (13 14 15 23 32 42 61 78 12671 supported, 1 is a rope)
  empty <client> <slot>        empty a slot (0-2); a hand holding its item lets go
  fill <client>                fill every free slot with ropes
  press <client> [pad]         press 5 (or d-pad down) for one frame
  die <client> [x y z]         die on every client, optionally with a last living position
  zombify <client> [x y z]     finish turning zombie, likewise
  lang <name|number>           set the game's language (English, French, ... or 0-14)
  glyphs <client> keyboard|pad switch the input glyphs
  frames <n>                   run n frames
  state                        print every client's copy of every character and tool";

// Building the Host has already run two frames, so the plug-in is loaded and both clients are set
// up before any command is read.
var host = new Host();
Console.WriteLine("Type help for the commands.");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank or space-only lines are skipped without an echo.
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    try
    {
        switch (words[0])
        {
            case "help": Console.WriteLine(Help); break;
            // A missing argument throws IndexOutOfRangeException, and "give host 70000" throws
            // OverflowException; the catch below reports both.
            case "give": host.Give(Client(1), ushort.Parse(words[2])); break;
            case "empty": host.Empty(Client(1), byte.Parse(words[2])); break;
            case "fill": host.Fill(Client(1)); break;
            case "press": host.Press(Client(1), words.Length > 2 && words[2] == "pad"); break;
            case "die":
            case "zombify":
                // Coordinates are used only when all three are given: "die host 1 2" passes null,
                // leaving the last living position unchanged.
                host.Die(Client(1), words[0] == "zombify", words.Length > 4 ? new Vector3(Number(2), Number(3), Number(4)) : null);
                break;
            // Names are matched case-insensitively and digits are also accepted, so "french" and
            // "1" both select French.
            case "lang": LocalizedText.CURRENT_LANGUAGE = Enum.Parse<LocalizedText.Language>(words[1], true); break;
            case "glyphs": host.Glyphs(Client(1), words[2] == "keyboard"); break;
            case "frames": Frames.Run(int.Parse(words[1])); break;
            case "state": Console.Write(host.State()); break;
            default: Console.WriteLine($"error: unknown command '{words[0]}' (try help)"); break;
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException
        or ArgumentException or InvalidOperationException)
    {
        // Only the listed exception types become an error line; any other exception escapes the
        // loop and ends the program.
        Console.WriteLine("error: " + e.Message);
    }

    // Nicknames match exactly and case-sensitively, so "Host" is rejected.
    Player Client(int index) => host.Clients.FirstOrDefault(c => c.NickName == words[index])
        ?? throw new ArgumentException($"no client '{words[index]}' (host or guest)");

    // The invariant culture makes "1.5" parse the same on any system locale.
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
}
