/*
 * Builds the level-select menu from the puzzle list and keeps per-puzzle progress as
 * base64-encoded JSON in a cloud-synced string under the key "Progress". Start loads that
 * progress, pads it to the puzzle count, creates one button per puzzle in its group's container,
 * then calls MenuRefresh. MenuRefresh relabels and locks the buttons, fills the three group pies
 * and, on request, reports achievements. ScoreCheck runs when a puzzle is finished: it shows the
 * result texts, stores a better move count, saves, refreshes, submits a leaderboard score and
 * picks nextPuzzle. Cloud updates to the same key reload the progress and refresh the menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using CloudOnce;
using UnityEngine.Analytics;

public class LevelsJSON : MonoBehaviour {
    /// <summary>
    /// Array order sets button order and per-group level numbers, while each puzzle's Name, parsed
    /// as an integer, picks its slot in game.progress.
    /// </summary>
    public PuzzleSetup puzzles = new PuzzleSetup();
    /// <summary>
    /// Overwritten from the stored JSON; progress[n-1] belongs to the puzzle whose Name is n.
    /// </summary>
    public ProgressSetup game = new ProgressSetup();

	public NodeNetwork NodeNetwork;
    public Text Best;
    public Text Previous;
    public Text CompletedText;
    public Text Perfect;
    public GameObject buttonPrefab;
    public GameObject ShapeContent;
    public Text ShapePieText;
    public Image ShapePie;
    public GameObject WalkContent;
    public Text WalkPieText;
    public Image WalkPie;
    public GameObject ExpertContent;
    public Text ExpertPieText;
    public Image ExpertPie;
    public Color solvedColor;
    public Color lineColor;
    public Puzzle puzz;
    public AudioSource ButtonSound;
    public GameObject Unlock1;
    public GameObject Unlock2;
    public Image EndPie;
    public Text PercentText;
    
    public bool sortHelper;
    private GameObject[] buttons;

    /// <summary>
    /// Assigned in Start, so Progress, Save and the cloud callback rely on Start having run.
    /// </summary>
    CloudPrefs.CloudString gameProgress;
    string Progress {
        get{ return gameProgress.Value;}
        set{ gameProgress.Value = value;}
    }
    /// <summary>
    /// Index into puzzles.puzzle of each group's next puzzle, set by MenuRefresh; -1 when none
    /// qualifies.
    /// </summary>
    public int nextPuzzleShape = -1;
    public int nextPuzzleWalk = -1;
    public int nextPuzzleExpert = -1;

    void Start() {
        gameProgress = new CloudPrefs.CloudString("Progress", PersistenceType.Latest, string.Empty);
        // FromJsonOverwrite fills the existing game object in place, so fields absent from the
        // stored JSON keep their current values.
        JsonUtility.FromJsonOverwrite(CloudOnce.Internal.Utils.CloudOnceUtils.FromBase64StringToString(Progress), game);
        // Pads progress to one entry per puzzle so progressIndex lookups stay in range; with 40
        // puzzles and 30 saved entries, slots 30 to 39 become unsolved Levels with zero moves, and
        // the padded data is saved at once.
        if (game.progress.Length < puzzles.puzzle.Length) {
            System.Array.Resize(ref game.progress, puzzles.puzzle.Length);
            for (int i = 0; i < game.progress.Length; i++) {
                game.progress[i] = game.progress[i] ?? new Level();
            }
            Save();
        }

        // Kept at the same index as puzzles.puzzle so MenuRefresh addresses both with i.
        buttons = new GameObject [puzzles.puzzle.Length];
        for(int i=0; i<puzzles.puzzle.Length; i++){
            // Copies the loop variable so each click listener captures its own puzzle index
            // instead of the shared i.
            int x = i;
            Transform b;
            if (puzzles.puzzle[i].menu == MenuGroups.Shape) {
                b = ShapeContent.transform;
            } else if (puzzles.puzzle[i].menu == MenuGroups.Walk) {
                b = WalkContent.transform;
            } else {
                b = ExpertContent.transform;
            }
            buttons[i] = Instantiate(buttonPrefab, b);
            buttons[i].GetComponent<Button>().onClick.AddListener(()=>{
                puzz.SetupPuzzle(x);
                ButtonSound.Play();
            });
        }
        MenuRefresh();
    }
    /// <summary>
    /// Set by ScoreCheck to the puzzle to play after the current one; -1 when none is found.
    /// </summary>
    public static int nextPuzzle = -1;
    private int Shapesolved;
    private int Walksolved;
    private int Expertsolved;
    private int Shapetotal;
    private int Walktotal;
    private int Experttotal;
    private bool buttonLocked;
    private int solvedTotal;
    /// <summary>
    /// One pass over the puzzles with running per-group counts, so at puzzle i the counts cover
    /// only puzzles up to i. An unsolved Shape puzzle is locked when Shapetotal exceeds
    /// Shapesolved+1, meaning an earlier Shape puzzle is also unsolved; only the first unsolved one
    /// stays open. With submit true it also reports achievement progress and may ask for a store
    /// review.
    /// </summary>
    public void MenuRefresh (bool submit = false) {
        Shapesolved = 0;
        Walksolved = 0;
        Expertsolved = 0;
        Shapetotal = 0;
        Walktotal = 0;
        Experttotal = 0;
        buttonLocked = false;
        nextPuzzleShape = -1;
        nextPuzzleWalk = -1;
        nextPuzzleExpert = -1;
        int E_Perfectsolved = 0;
        int W_Perfectsolved = 0;
        int S_Perfectsolved = 0;
        for(int i=0; i<puzzles.puzzle.Length; i++){
            int level = 0;
            // Reset per puzzle so the previous button's lock does not carry over.
            buttonLocked = false;
            // Names are one-based numbers; a non-integer Name makes int.Parse throw.
            int progressIndex = int.Parse(puzzles.puzzle[i].Name)-1;
            if (puzzles.puzzle[i].menu == MenuGroups.Shape) {
                Shapetotal++;
                level = Shapetotal;
            } else if (puzzles.puzzle[i].menu == MenuGroups.Walk) {
                Walktotal++;
                level = Walktotal;
            } else {
                Experttotal++;
                level = Experttotal;
            }
            if(game.progress[progressIndex].solved == true){
                buttons[i].GetComponent<Image>().color = solvedColor;
                // A solve at or below best is labelled Perfect; otherwise the stored move count is
                // shown, singular for one move.
                if (game.progress[progressIndex].moves <= puzzles.puzzle[i].best) {
                    buttons[i].transform.GetChild(1).GetComponent<Text>().text = Lean.Localization.LeanLocalization.GetTranslationText("Perfect");
                } else if (game.progress[progressIndex].moves == 1) {
                    buttons[i].transform.GetChild(1).GetComponent<Text>().text = Lean.Localization.LeanLocalization.GetTranslationText("Move");
                } else {
                    buttons[i].transform.GetChild(1).GetComponent<Text>().text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Moves"), game.progress[progressIndex].moves);
                }
                buttons[i].transform.GetChild(1).GetComponent<Text>().enabled = true;
                if (puzzles.puzzle[i].menu == MenuGroups.Shape) {
                    Shapesolved++;
                    if (game.progress[progressIndex].moves <= puzzles.puzzle[i].best) {
                        S_Perfectsolved++;
                    }
                } else if (puzzles.puzzle[i].menu == MenuGroups.Walk) {
                    Walksolved++;
                    if (game.progress[progressIndex].moves <= puzzles.puzzle[i].best) {
                        W_Perfectsolved++;
                    }
                } else {
                    Expertsolved++;
                    if (game.progress[progressIndex].moves <= puzzles.puzzle[i].best) {
                        E_Perfectsolved++;
                    }
                }
            } else {
                // Walk puzzles stay locked until 15 Shape puzzles are solved, and Expert puzzles
                // until every Shape and Walk puzzle counted so far is solved, e.g. 14 solved Shape
                // puzzles keep all unsolved Walk buttons locked.
                if (puzzles.puzzle[i].menu == MenuGroups.Shape && Shapetotal > Shapesolved+1) {
                    buttonLocked = true;
                } else if (puzzles.puzzle[i].menu == MenuGroups.Walk && (Walktotal > Walksolved+1 || Shapesolved < 15)) {
                    buttonLocked = true;
                } else if (puzzles.puzzle[i].menu == MenuGroups.Expert && (Experttotal > Expertsolved+1 || Shapesolved != Shapetotal || Walktotal != Walksolved)) {
                    buttonLocked = true;
                }
                // An unsolved Shape puzzle always has Shapetotal above Shapesolved, so
                // nextPuzzleShape becomes the first unsolved Shape puzzle; the other groups also
                // need their conditions here.
                if (puzzles.puzzle[i].menu == MenuGroups.Shape && Shapetotal > Shapesolved) {
                    if (nextPuzzleShape == -1) {
                        nextPuzzleShape = i;
                    }
                } else if (puzzles.puzzle[i].menu == MenuGroups.Walk && Walktotal > Walksolved && Shapesolved > 15) {
                    if (nextPuzzleWalk == -1) {
                        nextPuzzleWalk = i;
                    }
                } else if (puzzles.puzzle[i].menu == MenuGroups.Expert && Experttotal > Expertsolved && Shapesolved == Shapetotal && Walksolved == Walktotal) {
                    if (nextPuzzleExpert == -1) {
                        nextPuzzleExpert = i;
                    }
                }
            }
            // Children 0, 1 and 2 of the button prefab are the number label, the move label and
            // the icon image.
            if (buttonLocked==true){
                buttons[i].GetComponent<Button>().interactable = false;
                buttons[i].transform.GetChild(0).GetComponent<Text>().enabled = false;
                buttons[i].transform.GetChild(1).GetComponent<Text>().enabled = false;
                buttons[i].transform.GetChild(2).GetComponent<Image>().enabled = false;
            } else {
                buttons[i].GetComponent<Button>().interactable = true;
                // Floating puzzles with a sprite show it instead of the level number, tinted with
                // lineColor once solved.
                if(puzzles.puzzle[i].PuzzleFloating && puzzles.puzzle[i].ID != null){
                    buttons[i].transform.GetChild(2).GetComponent<Image>().enabled = true;
                    buttons[i].transform.GetChild(2).GetComponent<Image>().sprite = puzzles.puzzle[i].ID;
                    if(game.progress[progressIndex].solved == true){
                        buttons[i].transform.GetChild(2).GetComponent<Image>().color = lineColor;
                    }
                } else {
                    buttons[i].transform.GetChild(0).GetComponent<Text>().enabled = true;
                    buttons[i].transform.GetChild(0).GetComponent<Text>().text = level.ToString();
                    if(game.progress[progressIndex].solved == true){
                        buttons[i].transform.GetChild(0).GetComponent<Text>().color = lineColor;
                    }
                }
            }
            // Runs after the lock logic, so it re-enables labels even on locked buttons.
            if (sortHelper) {
                buttons[i].transform.GetChild(0).GetComponent<Text>().enabled = true;
                buttons[i].transform.GetChild(0).GetComponent<Text>().text = puzzles.puzzle[i].Name;
                buttons[i].transform.GetChild(1).GetComponent<Text>().enabled = true;
                buttons[i].transform.GetChild(1).GetComponent<Text>().text = string.Empty;
                if (puzzles.puzzle[i].PuzzleStrict){
                    buttons[i].transform.GetChild(1).GetComponent<Text>().text = puzzles.puzzle[i].PuzzleStrict.ToString();
                }
            }
        }
        // Fill is solved/total, e.g. 12 of 20 gives 0.6; a group with no puzzles keeps its
        // previous fill, avoiding a division by zero.
        ShapePieText.text = string.Format("{0}/{1}", Shapesolved, Shapetotal);
        if (Shapetotal > 0) {
            ShapePie.fillAmount = (float)Shapesolved/Shapetotal;
        }
        WalkPieText.text = string.Format("{0}/{1}", Walksolved, Walktotal);
        if (Walktotal > 0){
            WalkPie.fillAmount = (float)Walksolved/Walktotal;
        }
        ExpertPieText.text = string.Format("{0}/{1}", Expertsolved, Experttotal);
        if (Experttotal > 0){
            ExpertPie.fillAmount = (float)Expertsolved/Experttotal;
        }
        if (Shapesolved > 14 && Unlock1.activeSelf){
            Unlock1.SetActive(false);
        }
        if (Shapesolved == Shapetotal && Walksolved == Walktotal && Unlock2.activeSelf){
            Unlock2.SetActive(false);
        }
        // ScoreCheck passes submit only on a puzzle's first solve.
        if (submit) {
            if(Shapesolved>0){
                Achievements.shape.Increment(Shapesolved,Shapetotal);
            }
            if(Walksolved>0){
                Achievements.walk.Increment(Walksolved,Walktotal);
            }
            if(Expertsolved>0){
                Achievements.expert.Increment(Expertsolved,Experttotal);
            }
            if(Shapesolved==6){
                Achievements.tutorial1.Unlock();
            }
            if(Shapesolved==15){
                Achievements.unlock.Unlock();
            }
            if(Walksolved==3){
                Achievements.tutorial2.Unlock();
            }
            if(S_Perfectsolved==Shapetotal){
                Achievements.sperfect.Unlock();
            }
            if (W_Perfectsolved==Walktotal) {
                Achievements.wperfect.Unlock();
            }
            if (E_Perfectsolved==Experttotal) {
                Achievements.perfect.Unlock();
            }
            solvedTotal = Shapesolved + Walksolved + Expertsolved;
            // Asks for a review at 20, 25, 30 and so on total solves.
            if (solvedTotal > 19 && solvedTotal % 5 == 0) {
                NativeReviewRequest.RequestReview();
            }
        }
    }
	public enum NodeColors {
		Green,Yellow,Purple,Blue,Cyan
	};
	public enum NodeTypes {
		Normal,Anchor,Actuator
	};
    public enum MenuGroups {
        Shape,Walk,Expert
    };
    /// <summary>
    /// Never cleared, so each Beaten event carries every puzzle beaten earlier in this session too.
    /// </summary>
    private Dictionary<string, object> dict = new Dictionary<string, object>();
    /// <summary>
    /// Compares move against best and the stored count before the stored count changes, then
    /// records any improvement, refreshes, saves, submits the leaderboard score and chooses
    /// nextPuzzle.
    /// </summary>
    public void ScoreCheck (int PUZZLE, int move) {
        int progressIndex = int.Parse(puzzles.puzzle[PUZZLE].Name)-1;
        Best.gameObject.SetActive(false);
        Previous.gameObject.SetActive(false);
        if (move > 1) {
            CompletedText.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Completed"), move);
        } else {
            CompletedText.text = Lean.Localization.LeanLocalization.GetTranslationText("CompletedSingular");
        }
        if (puzzles.puzzle[PUZZLE].best == 1) {
            Perfect.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Perfect2"),Lean.Localization.LeanLocalization.GetTranslationText("Move"));
        } else {
            Perfect.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Perfect2"),string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Moves"),puzzles.puzzle[PUZZLE].best));
        }
        EndPie.fillAmount = 0;
        // Best 8 in 10 moves gives 0.8, shown as 80 and filled into EndPie over 2 s after 2.5 s;
        // beating best goes above 100, e.g. 120 for best 6 in 5 moves.
        float temppercent = (float)puzzles.puzzle[PUZZLE].best/move;
        PercentText.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Percent"),(temppercent*100).ToString("F0"));
        EndPie.DOFillAmount(temppercent,2.0f).SetDelay(2.5f).SetEase(Ease.InOutSine);
        // Order matters: beating or matching best outranks the personal-record texts, and a stored
        // count of 0 marks the first completion.
        if (move < puzzles.puzzle[PUZZLE].best) {
            Best.gameObject.SetActive(true);
            Best.text = Lean.Localization.LeanLocalization.GetTranslationText("Beaten");
            // D2 pads to two digits, so 7 becomes "07 moves".
            dict[puzzles.puzzle[PUZZLE].Name] = move.ToString("D2") + " moves";
            Analytics.CustomEvent("Beaten", dict);
            Achievements.beaten.Unlock();
        } else if (move == puzzles.puzzle[PUZZLE].best) {
            Best.gameObject.SetActive(true);
            Best.text = Lean.Localization.LeanLocalization.GetTranslationText("Perfect");
        } else if (game.progress[progressIndex].moves == 0) {
            Previous.gameObject.SetActive(true);
            Previous.text = Lean.Localization.LeanLocalization.GetTranslationText("LevelComplete");
        } else if (move < game.progress[progressIndex].moves) {
            Best.gameObject.SetActive(true);
            Best.text = Lean.Localization.LeanLocalization.GetTranslationText("Best");
        } else {
            Previous.gameObject.SetActive(true);
            Previous.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Previous"), game.progress[progressIndex].moves);
        }
        bool SolveChange = false;
        // A first solve or a lower count is stored, and the background light-up is scheduled 2.5 s
        // later, ignoring time scale.
        if (game.progress[progressIndex].moves == 0 || move < game.progress[progressIndex].moves) {
            game.progress[progressIndex].moves = move;
            DOVirtual.DelayedCall(2.5f, ()=>{NodeNetwork.LightUP();}, true);
            SolveChange = true;
        }
        // A first solve refreshes with submit so achievements are reported; an improvement only
        // refreshes the labels.
        if (game.progress[progressIndex].solved==false){
            game.progress[progressIndex].solved = true;
            SolveChange = true;
            MenuRefresh(true);
        } else if(SolveChange==true) {
            MenuRefresh();
        }
        if(SolveChange==true){
            Save();
        }
        //Leaderboard
        float LB_Score = 0;
        // Sums 1000/moves over solved puzzles, e.g. 4 and 10 moves give 250 + 100 = 350, then
        // converts to a whole number.
        for(int i=0; i < game.progress.Length; i++){
            if (game.progress[i].solved && game.progress[i].moves>0){
                LB_Score += 1000f / game.progress[i].moves;
            }
        }
        Leaderboards.main.SubmitScore(System.Convert.ToInt64(LB_Score));

        // Prefers the group's next puzzle from the last refresh; otherwise takes the next puzzle
        // of the same group in list order, or -1 at the group's end.
        if (puzzles.puzzle[PUZZLE].menu == MenuGroups.Shape && nextPuzzleShape != -1) {
            nextPuzzle = nextPuzzleShape;
        } else if (puzzles.puzzle[PUZZLE].menu == MenuGroups.Walk && nextPuzzleWalk != -1) {
            nextPuzzle = nextPuzzleWalk;
        } else if (puzzles.puzzle[PUZZLE].menu == MenuGroups.Expert && nextPuzzleExpert != -1) {
            nextPuzzle = nextPuzzleExpert;
        } else {
            nextPuzzle = -1;
            for(int i=PUZZLE+1; i<puzzles.puzzle.Length; i++){
                if (puzzles.puzzle[i].menu == puzzles.puzzle[PUZZLE].menu){
                    nextPuzzle = i;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Writes game as base64 JSON to the cloud string, then saves cloud storage.
    /// </summary>
    public void Save() {
            Progress = CloudOnce.Internal.Utils.CloudOnceUtils.ToBase64String(JsonUtility.ToJson(game));
        CloudOnce.Cloud.Storage.Save();
    }

    void OnEnable() {
        CloudOnce.Cloud.OnNewCloudValues += CloudOnceNewCloudValues;
    }
    
    /// <summary>
    /// Reacts only to the "Progress" key, repeating Start's load and padding without saving.
    /// </summary>
    void CloudOnceNewCloudValues(string[] id) {
        foreach (string key in id) {
            if (key == "Progress") {
                JsonUtility.FromJsonOverwrite(CloudOnce.Internal.Utils.CloudOnceUtils.FromBase64StringToString(Progress), game);
                if (game.progress.Length < puzzles.puzzle.Length) {
                    System.Array.Resize(ref game.progress, puzzles.puzzle.Length);
                    for (int i = 0; i < game.progress.Length; i++) {
                        game.progress[i] = game.progress[i] ?? new Level();
                    }
                }
                MenuRefresh();
            }
        }
    }
}

/// <summary>
/// One authored puzzle: Name doubles as its one-based progress number, best is the move count
/// treated as perfect, and menu picks its group.
/// </summary>
[System.Serializable]
public class PuzzleNodes{
    public string Name;
    public Sprite ID;
    public int best;
    public int straightLines;
    public LevelsJSON.MenuGroups menu;
    public bool PuzzleClosed;
    public bool PuzzleFloating;
    public bool PuzzleStrict;
    public bool autoCreate;
    public float radius;
    public float startAngle;
    public Nodes[] Nodes;
    public GameObject Obstacles;
    public Rect[] Goals;  
    public Vectrosity.Joins join = Vectrosity.Joins.None;
}

[System.Serializable]
public class Nodes{
    public Vector2 Node;
	public LevelsJSON.NodeTypes NodeType;
    public LevelsJSON.NodeColors NodeColor;
    public Vector2 Solution;
    public Vector2 Solution2;
}

[System.Serializable]
public class PuzzleSetup {
	[Reorderable]
	public PuzzleNodes[] puzzle;
}

[System.Serializable]
public class ProgressSetup{
	public Level[] progress;
}

/// <summary>
/// moves 0 means no recorded count, which ScoreCheck treats as a first completion.
/// </summary>
[System.Serializable]
public class Level {
	public bool solved;
	public int moves;
}
