/*
 * Drives the game's scene end to end. Each test builds level data through Play, starts the scene,
 * presses buttons and taps nodes, then reads labels, texts, sounds and static settings. Play.Fresh
 * wipes PlayerPrefs and the in-memory game server, while Play.Again keeps both, so a test checks
 * what lasts by following one with the other. Cloud tests run inside Play.InCloud, whose file
 * survives GameServer.Clear. Play.Output captures what the stubs print. Tests run one at a time,
 * set in Play, because they share PlayerPrefs and static state.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One test for each job, played through the example's scene as a player would.
public class JobTests {
    // 16 Shape levels, a Walk and an Expert one; the first 15 Shape levels solved, the first in 3 moves.
    static readonly object[] Menus = Enumerable.Range(1, 16).Select(i => Play.OneTap(i)).Append(Play.OneTap(17, 1)).Append(Play.OneTap(18, 2)).ToArray();
    /// <summary>
    /// Index i is level i + 1: level 1 was solved in 3 moves, levels 2 to 15 in 1, and levels 16 to
    /// 18 (the last Shape level, Walk1 and Expert1) are unsolved with 0 moves.
    /// </summary>
    static readonly (bool, int)[] Solved15 = Enumerable.Range(0, 18).Select(i => (i < 15, i == 0 ? 3 : i < 15 ? 1 : 0)).ToArray();

    [Fact]
    public void StartBuildsTheMenuWithItsLocksLabelsAndPiesFromSavedProgress() {
        // With 15 of the 16 Shape levels solved, Shape16 and Walk1 are expected open and Expert1
        // locked, and the first label shows its 3 moves rather than Perfect.
        Scene scene = Play.Saved(Menus, Solved15);
        Assert.Equal("1 | 3 moves", scene.Label("Shape1"));
        Assert.Equal("2 | Perfect", scene.Label("Shape2"));
        Assert.Equal("16", scene.Label("Shape16"));
        Assert.Equal("1", scene.Label("Walk1"));
        Assert.Equal("locked", scene.Label("Expert1"));
        Assert.Equal("15/16", scene.Levels.ShapePieText.text);
        Assert.Equal(15f / 16, scene.Levels.ShapePie.fillAmount);
        Assert.Equal("0/1", scene.Levels.WalkPieText.text);
        Assert.False(scene.Levels.Unlock1.activeSelf);
        Assert.True(scene.Levels.Unlock2.activeSelf);

        // Unsolving level 2 leaves 14 solved, one too few: Shape16 and Walk1 are then expected
        // locked and Unlock1 shown.
        scene = Play.Saved(Menus, Solved15.Select((p, i) => i == 1 ? (false, 0) : p).ToArray());
        Assert.Equal("2", scene.Label("Shape2"));
        Assert.Equal("locked", scene.Label("Shape16"));
        Assert.Equal("locked", scene.Label("Walk1"));
        Assert.True(scene.Levels.Unlock1.activeSelf);
    }

    [Fact]
    public void ATapFlipsTheNodeAcrossItsNeighboursMidpointOnTheGridAndCountsTheMove() {
        // Tapping node 1 reflects (0.3, 1) through its neighbours' midpoint (0, 0.25) to (-0.3,
        // -0.5), which the expected line puts at (-0.5, -0.5) on the half-unit grid.
        Scene scene = Play.Fresh(Play.Level(1, 1, new[] { Play.Node(-1, 0), Play.Node(0.3f, 1), Play.Node(1, 0.5f) }));
        scene.Press("Shape1");
        scene.Tap(1);
        Assert.Equal("(-1, 0) (-0.5, -0.5) (1, 0.5)", scene.Line());
        Assert.Equal("1 move", scene.Puzzle.MoveCounter.text);
    }

    [Fact]
    public void SolvingShowsTheEndScreenSavesTheProgressAndChoosesTheNextPuzzle() {
        object[] levels = { Play.OneTap(1), Play.Walker(2, 2) };
        Scene scene = Play.Fresh(levels);
        scene.Press("Shape1");
        // The tap reflects OneTap's middle node from (0, 1) through (0, 0) to its solution (0,
        // -1), in 1 move against a best of 1, hence Perfect, 100% and a full pie.
        scene.Tap(1);
        Assert.True(scene.EndUI.activeSelf);
        Assert.Equal("Completed in 1 move", scene.Levels.CompletedText.text);
        Assert.Equal("Perfect is 1 move", scene.Levels.Perfect.text);
        Assert.Equal("Perfect", scene.Levels.Best.text);
        Assert.Equal("100%", scene.Levels.PercentText.text);
        Assert.Equal(1f, scene.Levels.EndPie.fillAmount);
        scene.Press("Next");
        Assert.Equal("(-1, -3) (0, -3)", scene.Line());

        // Play.Again keeps PlayerPrefs, so these labels come from the progress that the solve
        // saved.
        scene = Play.Again(levels);
        Assert.Equal("1 | Perfect", scene.Label("Shape1"));
        Assert.Equal("2", scene.Label("Shape2"));
    }

    [Fact]
    public void ResetBackReplayAndNextDoWhatTheySay() {
        // A walker's end node reflects through its one neighbour: tap 0 takes (-1, -3) through (0,
        // -3) to (1, -3), and tap 1 then takes (0, -3) to (2, -3), inside the goal after 2 moves.
        Scene scene = Play.Fresh(Play.Walker(1, 2), Play.OneTap(2));
        scene.Press("Shape1");
        scene.Tap(0);
        Assert.Equal("(1, -3) (0, -3)", scene.Line());
        scene.Press("Reset");
        Assert.Equal("(-1, -3) (0, -3)", scene.Line());
        Assert.Equal("0 moves", scene.Puzzle.MoveCounter.text);
        scene.Press("Back");
        Assert.True(scene.MainUI.activeSelf);
        Assert.Empty(scene.Nodes);

        scene.Press("Shape1");
        scene.Tap(0);
        scene.Tap(1);
        // Replay after a solve hides the end screen and restores the start; solving again lets
        // Next go on to OneTap level 2.
        scene.Press("Replay");
        Assert.False(scene.EndUI.activeSelf);
        Assert.Equal("(-1, -3) (0, -3)", scene.Line());
        scene.Tap(0);
        scene.Tap(1);
        scene.Press("Next");
        Assert.Equal("(-1, 0) (0, 1) (1, 0)", scene.Line());
    }

    [Fact]
    public void EachSettingChangesWhatItGovernsAndLastsToTheNextRun() {
        object[] levels = { Play.OneTap(1) };
        Scene scene = Play.Fresh(levels);
        Assert.True(scene.Sounds["Music1"].isPlaying);
        // Each toggle is pressed once from a fresh install's defaults; Check reads the effect of
        // each, including the colour-blind colour on the first node's second sprite.
        foreach (string toggle in new[] { "Music", "Sound", "Battery", "Pressure", "Haptic", "iCloud", "Color" }) scene.Press(toggle);
        void Check(Scene run) {
            Assert.False(run.Sounds["Click"].enabled);
            Assert.True(run.Sounds["ButtonSound"].mute);
            Assert.Equal(30, Application.targetFrameRate);
            Assert.False(run.GM.useShadows);
            Assert.False(GameManager.dash);
            Assert.False(GameManager.haptic);
            Assert.False(CloudOnce.Cloud.CloudSaveEnabled);
            Assert.False(run.Music.musicOn);
            Assert.False(run.Sounds["Music1"].isPlaying);
            run.Press("Shape1");
            Assert.Equal((Color)run.Puzzle.colorBlind[0], run.Nodes.First().GetComponentsInChildren<SpriteRenderer>()[1].color);
        }
        Check(scene);
        // A next start rebuilds the scene from the kept PlayerPrefs, so each setting is checked
        // once live and once as saved.
        Check(Play.Again(levels));
    }

    [Fact]
    public void AShapeLevelFadesToTheFirstTrackAndAWalkLevelToTheSecond() {
        Scene scene = Play.Saved(Menus, Solved15);
        // Walk1 is level 17, the only level of menu 1, and is open only because 15 Shape levels
        // are solved.
        scene.Press("Walk1");
        Assert.False(scene.Sounds["Music1"].isPlaying);
        Assert.True(scene.Sounds["Music2"].isPlaying);
        Assert.Equal(0.5f, scene.Sounds["Music2"].volume);
        scene.Press("Back");
        scene.Press("Shape16");
        Assert.True(scene.Sounds["Music1"].isPlaying);
        Assert.Equal(0.5f, scene.Sounds["Music1"].volume);
        Assert.False(scene.Sounds["Music2"].isPlaying);
    }

    [Fact]
    public void ShareReviewFacebookAndTwitterShareTheRatingAndOpenTheirAddresses() {
        // The expected rating of 1250 is 1000 / 1 + 1000 / 4 for the two levels solved in 1 and 4
        // moves; the unsolved third adds nothing.
        Scene scene = Play.Saved(new[] { Play.OneTap(1), Play.OneTap(2), Play.OneTap(3) }, (true, 1), (true, 4), (false, 0));
        string output = Play.Output(() => {
            foreach (string button in new[] { "Share", "Review", "Facebook", "Twitter" }) scene.Press(button);
        });
        Assert.Contains("share noded: I have solved 2 noded puzzles with a rating of 1250! #noded", output);
        Assert.Contains("open market://details?id=com.pelbetec.noded", output);
        Assert.Contains("open fb://profile/000000000000000", output);
        Assert.Contains("open https://twitter.com/PelbeTec", output);
    }

    // The other players on the board score 2000; the player 1000 / 1 + 1000 / 2 for the two levels.
    [Fact]
    public void TheRankShowsAfterASolveWhenTheAppResumesAndFromTheKeptScoresAtTheNextStart() {
        object[] levels = { Play.OneTap(1), Play.Walker(2, 2) };
        // The cloud file starts with an empty main board; Others replaces every other player with
        // count entries of 2000, leaving the local player's kept best.
        Play.InCloud(new { boards = new { main = new { } } }, file => {
            void Others(int count) {
                JObject cloud = JObject.Parse(File.ReadAllText(file));
                JObject main = (JObject)cloud["boards"]["main"];
                foreach (JProperty other in main.Properties().Where(p => p.Name != "local-player").ToList()) other.Remove();
                for (int i = 0; i < count; i++) main["other" + i] = 2000;
                File.WriteAllText(file, cloud.ToString());
            }
            Others(10);
            Scene scene = Play.Fresh(levels);
            Text Rank() => scene.EndUI.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == "Rank");
            void Resume() {
                Host.Pause(true);
                Host.Pause(false);
                scene.Settle();
            }
            scene.Press("Shape1");
            scene.Tap(1);
            scene.Press("Next");
            scene.Tap(0);
            scene.Tap(1);
            // Both levels are solved, for 1000 / 1 + 1000 / 2 = 1500, but no rank shows until a
            // pause and resume; with 10 others at 2000 the player is then #11.
            Assert.Null(Rank());
            Resume();
            Assert.Equal("You are #11 in the world", Rank().text);
            // The server keeps each player's best, so 1500 is still there at the next start.
            Assert.Equal(1500, (long)JObject.Parse(File.ReadAllText(file))["boards"]["main"]["local-player"]);

            Others(2);
            // At the next start only 2 others are above the kept 1500, so the solve itself shows
            // #3 with a congratulation.
            scene = Play.Again(levels);
            scene.Press("Shape1");
            scene.Tap(1);
            Assert.Equal("Congratulations! You are #3 in the world", Rank().text);
            // With 100 others above, the resumed app is expected to show no rank at all.
            Others(100);
            Resume();
            Assert.Null(Rank());
        });
    }

    [Fact]
    public void TheProgressInTheCloudIsTakenAtStartWhenICloudIsOnEvenByANewInstall() {
        object[] levels = { Play.OneTap(1), Play.OneTap(2) };
        string progress = Play.Progress((true, 1), (false, 0));
        Play.InCloud(new { values = new { Progress = new { value = progress, time = DateTime.UtcNow.AddDays(-1).Ticks } } }, file => {
            PlayerPrefs.DeleteAll();
            // With the iCloud preference at 0, the next start leaves the day-old cloud progress
            // alone and level 1 shows unsolved.
            PlayerPrefs.SetInt("iCloud", 0);
            Assert.Equal("1", Play.Again(levels).Label("Shape1"));
            // GameServer.Clear resets only the in-memory store, and NODED_CLOUD points at the
            // file, so this new install takes the progress from the file and the file's value is
            // unchanged.
            Scene scene = Play.Fresh(levels);
            Assert.Equal("1 | Perfect", scene.Label("Shape1"));
            Assert.Equal("2", scene.Label("Shape2"));
            Assert.Equal(progress, (string)JObject.Parse(File.ReadAllText(file))["values"]["Progress"]["value"]);
        });
        // An older version's save, with fewer levels, stamped after this start by another phone's clock.
        Play.InCloud(new { values = new { Progress = new { value = Play.Progress((true, 1)), time = DateTime.UtcNow.AddHours(1).Ticks } } }, file => {
            // The cloud's save holds one level only: level 1 takes it, and level 2 is still
            // expected with its plain unsolved label.
            Scene scene = Play.Fresh(levels);
            Assert.Equal("1 | Perfect", scene.Label("Shape1"));
            Assert.Equal("2", scene.Label("Shape2"));
        });
    }

    [Fact]
    public void TheBackgroundNetworkLightsUpOnANewBest() {
        Scene scene = Play.Fresh(Play.OneTap(1));
        // The first NodesBG's rr ring starts at unit scale and is expected at 2.5 after a first
        // solve, which is a new best.
        Transform ring = scene.Network.GetComponentsInChildren<NodesBG>()[0].rr.transform;
        Assert.Equal(Vector3.one, ring.localScale);
        scene.Press("Shape1");
        scene.Tap(1);
        Assert.Equal(new Vector3(2.5f, 2.5f, 2.5f), ring.localScale);
        Assert.True(scene.Sounds["PuzzleSolved"].isPlaying);
    }

    [Fact]
    public void TheDesignersFlagsRecordTheLineAsTheSolutionOrAsTheStartAndCaptureAFloatingLevel() {
        Scene scene = Play.Fresh(Play.Level(1, 1, new[] { Play.Node(0, 0), Play.Node(2, 0), Play.Node(1, 1), Play.Node(0, 1) }, closed: true));
        // Tapping node 2 reflects (1, 1) through (1, 0.5), the midpoint of (2, 0) and (0, 1), to
        // (1, 0); both flags then write that line into the loaded level as its Solution and its
        // Node.
        scene.Puzzle.WRITE_WALUES = scene.Puzzle.WRITE_BACKWARDS = true;
        scene.Press("Shape1");
        scene.Tap(2);
        Assert.Equal("(0, 0) (2, 0) (1, 0) (0, 1)", string.Join(" ", scene.Levels.puzzles.puzzle[0].Nodes.Select(n => n.Solution.ToString())));
        Assert.Equal("(0, 0) (2, 0) (1, 0) (0, 1)", string.Join(" ", scene.Levels.puzzles.puzzle[0].Nodes.Select(n => n.Node.ToString())));
        Assert.True(scene.EndUI.activeSelf);

        // With capture on, opening the floating level prints the capture line for its name and
        // hides the network and the preview.
        scene = Play.Fresh(Play.OneTap(1, floating: true));
        scene.Puzzle.capture = true;
        Assert.Contains("capture 1.png", Play.Output(() => scene.Press("Shape1")));
        Assert.False(scene.Network.gameObject.activeSelf);
        Assert.False(scene.Puzzle.PreviewBG.gameObject.activeSelf);
    }
}
