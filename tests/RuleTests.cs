/*
 * Checks the puzzle rules on small hand-made levels. A tap reflects a node through the midpoint of
 * its two neighbours, or through its one neighbour at an open line's end, as these numbers show.
 * Each test then reads the end screen, the positions or the move count. The comments above the
 * tests work out that arithmetic, so changing a level's coordinates means redoing its
 * expectations.
 */
using System.Linq;
using CloudOnce;
using UnityEngine;
using Xunit;

// The rules and error paths that the jobs rest on.
public class RuleTests {
    // An open line with these solutions; with s2 = 1 its second solution is the line that a tap on node 1 makes.
    static object Line(int name, float x0, float y0, float x1, float y1, float x2, float y2, float s2 = 0) => Play.Level(name, 1, new[] {
        Play.Node(-1, 0, x0, y0, s2x: s2 * -1), Play.Node(0, 1, x1, y1, s2y: s2 * -1), Play.Node(1, 0, x2, y2, s2x: s2) });

    // Each level's line is (-1, 0) (0, 1) (1, 0); a tap on its middle node makes it (-1, 0) (0, -1) (1, 0).
    [Fact]
    public void AnOpenLineMatchesItsSolutionEitherWayRoundPointReflectedOrItsSecondSolution() {
        // Level 1's solution is the tapped line reversed, level 2's is that line reflected through
        // the origin and level 3's second solution is the line itself; level 4's (0, -2) fits none
        // of these.
        Scene scene = Play.Fresh(Line(1, 1, 0, 0, -1, -1, 0), Line(2, 1, 0, 0, 1, -1, 0), Line(3, 9, 9, 9, 9, 9, 9, 1), Line(4, -1, 0, 0, -2, 1, 0));
        scene.Press("Shape1");
        for (int level = 1; level <= 4; level++) {
            scene.Tap(1);
            Assert.Equal(level < 4, scene.EndUI.activeSelf);
            scene.Press("Next");
        }
        Assert.Equal("1 move", scene.Puzzle.MoveCounter.text);
    }

    // Level 2's line becomes (0, 1) (-1, 2) (1, 2) (0, 2) when node 1 is tapped: its second solution, not its first.
    [Fact]
    public void AnchorsRefuseAnActuatorMovesItsLinkedNodesAndAClosedShapeMatchesItsSecondSolution() {
        // Node 0 refuses the tap. Node 1 goes through (0.5, 0.5) to (-1, 1), and the solution,
        // read round the loop from its second entry, is met only if node 3, the other colour-1
        // node, also flips from (0, 1) to (1, 0).
        Scene scene = Play.Fresh(Play.Level(1, 1, new[] {
            Play.Node(0, 0, 1, 0, type: 1), Play.Node(2, 0, 0, 0, type: 2, color: 1), Play.Node(1, 1, -1, 1), Play.Node(0, 1, 1, 1, color: 1) }, closed: true),
            Play.Level(2, 1, new[] { Play.Node(0, 1, 9, 9, s2y: 1), Play.Node(2, 1, 9, 9, s2x: -1, s2y: 2), Play.Node(1, 2, 9, 9, s2x: 1, s2y: 2), Play.Node(0, 2, 9, 9, s2y: 2) }, closed: true));
        scene.Press("Shape1");
        scene.Tap(0);
        Assert.Equal("(0, 0) (2, 0) (1, 1) (0, 1)", scene.Line());
        Assert.Equal("0 moves", scene.Puzzle.MoveCounter.text);
        scene.Tap(1);
        Assert.True(scene.EndUI.activeSelf);
        scene.Press("Next");
        scene.Tap(1);
        Assert.True(scene.EndUI.activeSelf);
    }

    static object Square(int name, bool strict, params float[] s) => Play.Level(name, 1, new[] {
        Play.Node(0, 0, s[0], s[1]), Play.Node(2, 0, s[2], s[3]), Play.Node(1, 1, s[4], s[5]), Play.Node(0, 1, s[6], s[7]) }, closed: true, strict: strict);

    // A tap on node 1 makes the closed line (0, 0) (-1, 1) (1, 1) (0, 1).
    [Fact]
    public void AStrictClosedShapeMustKeepItsOrderRoundTheLoop() {
        // Level 1 has the middle two points swapped and, not strict, matches; level 2 is the same
        // loop started at (1, 1) and matches; level 3's swapped order is refused as strict.
        Scene scene = Play.Fresh(Square(1, false, 0, 0, 1, 1, -1, 1, 0, 1), Square(2, true, 1, 1, 0, 1, 0, 0, -1, 1), Square(3, true, 0, 0, 1, 1, -1, 1, 0, 1));
        scene.Press("Shape1");
        for (int level = 1; level <= 3; level++) {
            scene.Tap(1);
            Assert.Equal(level < 3, scene.EndUI.activeSelf);
            scene.Press("Next");
        }
    }

    // A tap on node 2 makes the line (-1, 0) (0, 0) (1, 0) (2, 1): node 1 then lies straight between its neighbours.
    [Fact]
    public void StraightNodesCountOnlyWhenTheLevelAsksForThatManyStraightLines() {
        // Tapping node 2 takes (1, 1) through (1, 0.5) to (1, 0). Node 1's solution (5, 5) is
        // never met, but node 1 then lies straight, one straight node, enough for level 1 but not
        // for level 2.
        object Level(int name, int straightLines) => Play.Level(name, 1, new[] { Play.Node(-1, 0, -1, 0), Play.Node(0, 0, 5, 5), Play.Node(1, 1, 1, 0), Play.Node(2, 1, 2, 1) }, straightLines: straightLines);
        Scene scene = Play.Fresh(Level(1, 1), Level(2, 2));
        scene.Press("Shape1");
        scene.Tap(2);
        Assert.True(scene.EndUI.activeSelf);
        scene.Press("Next");
        scene.Tap(2);
        Assert.False(scene.EndUI.activeSelf);
    }

    [Fact]
    public void GoalAreasAreReachedOneByOne() {
        // Tap 0 puts the line at x 1 and 0, inside the second goal's x range [-0.5, 1.5) but short
        // of the first's [0.5, 2.5); tap 1 gives x 1 and 2, inside the first.
        Scene scene = Play.Fresh(Play.Level(1, 2, new[] { Play.Node(-1, -3), Play.Node(0, -3) }, goals: new[] { Play.Goal(0.5f, -3.5f, 2, 1), Play.Goal(-0.5f, -3.5f, 2, 1) }));
        scene.Press("Shape1");
        scene.Tap(0);
        Assert.Equal("(1, -3) (0, -3)", scene.Line());
        Assert.False(scene.EndUI.activeSelf);
        scene.Tap(1);
        Assert.True(scene.EndUI.activeSelf);
    }

    [Fact]
    public void ATapMovesTheTopNodeAndAMoveThroughTheScreensEdgeOrAnObstacleIsRefusedAndCountsNothing() {
        Scene scene = Play.Fresh(Play.Level(1, 2, new[] { Play.Node(-1, 0), Play.Node(0, 0), Play.Node(1, 0) }, goals: Play.Goal(2.5f, -6, 1, 1)));
        scene.Press("Shape1");
        // Tap(1, 0) sends node 2 through (0, 0) onto node 0 at (-1, 0). The tap there must move
        // node 2 back, because moving node 0 would give (1, 0) (0, 0) (-1, 0).
        scene.Tap(1, 0);
        scene.Tap(-1, 0);
        Assert.Equal("(-1, 0) (0, 0) (1, 0)", scene.Line());
        // Tap 0 would send (-3, -3) to (-5, -3), taken here as past the screen's edge, and tap 1
        // would send (-4, -3) onto the wall at (-2, -3).
        scene = Play.Fresh(Play.Level(1, 1, new[] { Play.Node(-3, -3), Play.Node(-4, -3) }, goals: Play.Goal(3, 3, 1, 1)));
        scene.Press("Shape1");
        scene.Tap(0);
        new GameObject("Wall", typeof(BoxCollider2D)) { layer = 10 }.transform.position = new Vector3(-2, -3);
        scene.Tap(1);
        Assert.Equal("(-3, -3) (-4, -3)", scene.Line());
        Assert.Equal("0 moves", scene.Puzzle.MoveCounter.text);
    }

    // A walker solves in 2 moves, and in 2 more for each pair of taps on node 1 that come back to the start.
    [Fact]
    public void TheEndScreenTellsBeatenPerfectFirstBetterAndWorse() {
        Scene scene = Play.Fresh(Play.Walker(1, 2), Play.Walker(2, 4));
        // Each detour flips node 1 to (-2, -3) and back, so level 1 (best 2) takes 6, 4, 6 and 2
        // moves and level 2 (best 4) takes 2.
        string Solve(int detours, string next = "Replay") {
            for (int i = 0; i < detours * 2; i++) scene.Tap(1);
            scene.Tap(0);
            scene.Tap(1);
            string result = scene.Levels.Best.gameObject.activeSelf ? scene.Levels.Best.text : scene.Levels.Previous.text;
            scene.Press(next);
            return result;
        }
        scene.Press("Shape1");
        Assert.Equal("Level complete", Solve(2));
        Assert.Equal("New personal best", Solve(1));
        Assert.Equal("Your best: 4 moves", Solve(2));
        Assert.Equal("Perfect", Solve(0, "Next"));
        Assert.Equal("You beat the best solution!", Solve(0));
    }

    // 15 Shape levels, all solved but the last, the first in more moves than its best; then 6, all perfect but the last, a walker
    // whose best is 4.
    [Fact]
    public void AFirstSolveUnlocksTheAchievementsThatItsCountsReachAndASolveUnderTheBestUnlocksBeaten() {
        Scene scene = Play.Saved(Enumerable.Range(1, 15).Select(i => Play.OneTap(i)).ToArray(), Enumerable.Range(0, 15).Select(i => (i < 14, i == 0 ? 3 : i < 14 ? 1 : 0)).ToArray());
        scene.Press("Shape15");
        scene.Tap(1);
        Assert.True(Achievements.unlock.IsUnlocked);
        Assert.False(Achievements.tutorial1.IsUnlocked || Achievements.sperfect.IsUnlocked || Achievements.beaten.IsUnlocked);

        // Play.Saved calls GameServer.Clear, which locks every achievement again, so the first
        // part's unlock is expected gone here.
        scene = Play.Saved(Enumerable.Range(1, 5).Select(i => Play.OneTap(i)).Append(Play.Walker(6, 4)).ToArray(), Enumerable.Range(0, 6).Select(i => (i < 5, i < 5 ? 1 : 0)).ToArray());
        scene.Press("Shape6");
        scene.Tap(0);
        scene.Tap(1);
        Assert.True(Achievements.tutorial1.IsUnlocked && Achievements.sperfect.IsUnlocked && Achievements.beaten.IsUnlocked);
        Assert.False(Achievements.unlock.IsUnlocked);
    }

    [Fact]
    public void NextChoosesTheFirstUnsolvedLevelOfTheMenuAndNothingAfterTheLast() {
        // Next after level 1 skips the solved level 2 to the walker, and after the walker, the
        // menu's last level, is disabled.
        Scene scene = Play.Saved(new[] { Play.OneTap(1), Play.OneTap(2), Play.Walker(3, 2) }, (false, 0), (true, 1), (false, 0));
        scene.Press("Shape1");
        scene.Tap(1);
        scene.Press("Next");
        Assert.Equal("(-1, -3) (0, -3)", scene.Line());
        scene.Tap(0);
        scene.Tap(1);
        Assert.False(scene.Puzzle.NextButton.interactable);
    }
}
