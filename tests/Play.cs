using System;
using System.IO;
using System.Linq;
using CloudOnce;
using CloudOnce.Internal.Utils;
using Newtonsoft.Json;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Starts the game through the example's scene, on level data that each test makes.
static class Play {
    // A new install: nothing saved, locally or in the cloud.
    public static Scene Fresh(params object[] levels) {
        PlayerPrefs.DeleteAll();
        GameServer.Clear();
        return Again(levels);
    }

    // The next start of the app, with what the last one saved.
    public static Scene Again(params object[] levels) => Scene.Start(JsonConvert.SerializeObject(new { puzzle = levels }));

    // A fresh start with this progress saved: (solved, moves) for each level by name.
    public static Scene Saved(object[] levels, params (bool solved, int moves)[] progress) {
        PlayerPrefs.DeleteAll();
        GameServer.Clear();
        // Written before the scene starts, so that its load finds this progress already saved.
        new CloudPrefs.CloudString("Progress", PersistenceType.Latest).Value = Progress(progress);
        return Again(levels);
    }

    /// <summary>
    /// Base64 of the JsonUtility form; an empty list gives an empty progress array.
    /// </summary>
    public static string Progress(params (bool solved, int moves)[] progress) => CloudOnceUtils.ToBase64String(JsonUtility.ToJson(new ProgressSetup {
        progress = progress.Select(p => new Level { solved = p.solved, moves = p.moves }).ToArray()
    }));

    /// <summary>
    /// The property names are the keys of the level JSON, and the name is written as a string.
    /// </summary>
    public static object Level(int name, int best, object[] nodes, int menu = 0, bool floating = false, bool closed = false,
        bool strict = false, int straightLines = 0, params object[] goals) => new {
        Name = name.ToString(), best, menu, PuzzleFloating = floating, PuzzleClosed = closed, PuzzleStrict = strict, straightLines, Nodes = nodes, Goals = goals
    };

    /// <summary>
    /// A solution left out is (0, 0), not absent.
    /// </summary>
    public static object Node(float x, float y, float sx = 0, float sy = 0, int type = 0, int color = 0, float s2x = 0, float s2y = 0) =>
        new { Node = new { x, y }, NodeType = type, NodeColor = color, Solution = new { x = sx, y = sy }, Solution2 = new { x = s2x, y = s2y } };

    public static object Goal(float x, float y, float width, float height) => new { x, y, width, height };

    // A two-node line that walks along y = -3 by flipping; it solves its level by reaching x in [0.5, 2.5).
    public static object Walker(int name, int best, int menu = 0) => Level(name, best, new[] { Node(-1, -3), Node(0, -3) }, menu, goals: Goal(0.5f, -3.5f, 2, 1));

    // Shape levels solved by one tap on their middle node.
    public static object OneTap(int name, int menu = 0, bool floating = false) =>
        Level(name, 1, new[] { Node(-1, 0, -1, 0), Node(0, 1, 0, -1), Node(1, 0, 1, 0) }, menu, floating);

    // What the stand-ins print while this runs.
    public static string Output(Action run) {
        // Console.Out is process-wide, which is one reason tests here never run in parallel; the
        // finally restores it even when run throws.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            run();
        } finally {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // Runs with the cloud store in a new file that holds this.
    public static void InCloud(object cloud, Action<string> run) {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(cloud));
        Environment.SetEnvironmentVariable("NODED_CLOUD", file);
        try {
            run(file);
        } finally {
            // Cleared in finally, so a failed run leaves no cloud file set for the next test.
            Environment.SetEnvironmentVariable("NODED_CLOUD", null);
        }
    }

    /// <summary>
    /// The cast drops z, so each node reads as an (x, y) pair.
    /// </summary>
    public static string Line(this Scene scene) => string.Join(" ", scene.Nodes.Select(n => ((Vector2)n.transform.position).ToString()));

    /// <summary>
    /// First throws when no button has that name.
    /// </summary>
    public static string Label(this Scene scene, string level) => Scene.Label(scene.LevelButtons().First(b => b.name == level).button);
}
