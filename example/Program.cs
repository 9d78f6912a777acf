// Starts the game stand-in with the plug-in and runs frames from typed lines; the end of input quits the game.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

World world = World.Load();
for (string line; (line = Console.ReadLine()) != null;)
{
    // Splits at the first space only, so "click Apply changes" keeps the whole control text as one
    // argument.
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "": continue;
            // Wait runs its own frames, so continue skips the extra frame below, as a blank line
            // does.
            case "wait": World.Wait(double.Parse(rest, CultureInfo.InvariantCulture)); continue;
            case "press": Engine.Press(rest.Split('+').Select(Enum.Parse<KeyCode>).ToArray()); break;
            case "click": Engine.Click(rest); break;
            // The label is the text before the first '=' and the typed text is everything after
            // it: "type A=B=C" gives label A and text B=C.
            case "type": Engine.Type(rest.Split('=')[0], rest.Substring(rest.IndexOf('=') + 1)); break;
            case "show": break;
            default: throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException)
    {
        Console.WriteLine("Commands: wait SECONDS | press KEY[+KEY] | click TEXT | type LABEL=TEXT | show");
        continue;
    }
    Engine.Frame();
    // Lines holds what OnGUI drew in the frame just run, so show prints the screen after its own
    // frame.
    if (words[0] == "show") { Engine.Lines.ForEach(Console.WriteLine); Console.WriteLine(world.State()); }
}
Engine.Quit();
