// Starts noded in the console: builds the scene, then reads commands, one a line, and prints the screen after each.
//   press NAME   click a button or flip a toggle (level buttons: Shape1, Walk1, Expert1, ...)
//   tap X Y      a finger touches the world point (X, Y) and lifts
//   wait SECONDS, pause, resume, quit
// PlayerPrefs are loaded from NODED_PREFS (default ~/.noded-prefs.json) and saved there on quit.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

string prefs = Environment.GetEnvironmentVariable("NODED_PREFS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".noded-prefs.json");
PlayerPrefs.Load(prefs);
Scene scene = Scene.Start(args.Length > 0 ? File.ReadAllText(args[0]) : Scene.Data("Levels.json"));
Console.Write(scene.Screen());
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) {
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    string error = null;
    if (word[0] == "press" && word.Length == 2) error = scene.Press(word[1]);
    else if (word[0] == "tap" && word.Length == 3 && float.TryParse(word[1], CultureInfo.InvariantCulture, out float x) && float.TryParse(word[2], CultureInfo.InvariantCulture, out float y)) scene.Tap(x, y);
    else if (word[0] == "wait" && word.Length == 2 && float.TryParse(word[1], CultureInfo.InvariantCulture, out float seconds)) scene.Wait(seconds);
    else if ((word[0] == "pause" || word[0] == "resume") && word.Length == 1) {
        Host.Pause(word[0] == "pause");
        scene.Settle();
    } else error = "unknown command: " + line.Trim();
    Console.Write(error != null ? error + Environment.NewLine : scene.Screen());
}
PlayerPrefs.Save(prefs);
