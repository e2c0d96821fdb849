// Plays Unity's part for noded: builds the game's one scene in code, as the scene and its prefabs hold it,
// with every inspector field wired, then drives it frame by frame with touches and presses. Art is blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DG.Tweening;
using DigitalRuby.LightningBolt;
using Lean.Localization;
using Lean.Touch;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Holds the wired scene and the handles the console loop needs. Only Start creates one. Sounds
/// gives GameManager and Puzzle the same AudioSource for each sound, and Controls names every
/// button and toggle that Press and Screen reach.
/// </summary>
public class Scene {
    public GameManager GM;
    public LevelsJSON Levels;
    public Puzzle Puzzle;
    public NodeNetwork Network;
    public MusicControl Music;
    public GameObject MainUI, GameUI, EndUI;
    /// <summary>
    /// Filled only by the Button and Toggle helpers, keyed by object name. Level buttons are not in
    /// it; Press and Screen find them through LevelButtons.
    /// </summary>
    public readonly Dictionary<string, Selectable> Controls = new Dictionary<string, Selectable>();
    public readonly Dictionary<string, AudioSource> Sounds = new Dictionary<string, AudioSource>();
    /// <summary>
    /// Screen searches root for texts. prefabs is a child of root that is kept inactive, so the
    /// templates placed there never run.
    /// </summary>
    readonly Transform root, prefabs;

    /// <summary>
    /// Resolves against the folder of the running program (AppContext.BaseDirectory), not the
    /// working directory; File.ReadAllText throws if the file is absent.
    /// </summary>
    public static string Data(string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file));

    // Starts the app as a new run would: a fresh engine, the saved PlayerPrefs and cloud as they are.
    public static Scene Start(string levelsJson) {
        Host.Reset();
        // Static fields outlive any Scene, so they are set back by hand to the values a new run
        // starts with.
        GameManager.dash = GameManager.haptic = true;
        LevelsJSON.nextPuzzle = -1;
        // The phrases are in place before the scene is built and first settled, so any text looked
        // up at start-up finds them; a key already in the table is overwritten.
        foreach (var phrase in JsonConvert.DeserializeObject<Dictionary<string, string>>(Data("English.json"))) {
            LeanLocalization.Phrases[phrase.Key] = phrase.Value;
        }
        var scene = new Scene(levelsJson);
        // Plays the start-up frames, so the first Screen shows the state after them rather than
        // the bare wiring.
        scene.Settle();
        return scene;
    }

    Scene(string levelsJson) {
        var scene = new GameObject("Scene");
        // The root stays inactive while objects are added and wired. In Unity, a component's Awake
        // waits until its object is active, so no component reads its fields before the
        // constructor has set them and switched the root on at its end.
        scene.SetActive(false);
        root = scene.transform;
        prefabs = Make("Prefabs", root).transform;
        // Inactive by its own flag, so the templates stay off even after the root is switched on.
        prefabs.gameObject.SetActive(false);

        GameObject cam = Make("Main Camera", root, typeof(Camera), typeof(Setup));
        // At z = -10 the camera faces the z = 0 plane that Tap projects from.
        cam.transform.position = new Vector3(0, 0, -10);
        // Half the visible height; Setup's Awake reads it and derives screenSize.y = 8, so this
        // must be set before the root is activated.
        cam.GetComponent<Camera>().orthographicSize = 8;
        Setup setup = cam.GetComponent<Setup>();

        // One AudioSource per name. The keys are used below to wire both GameManager and Puzzle,
        // so both play the same source for a sound; the Back button plays from the table too.
        foreach (string name in new[] { "Click", "Clack", "Swoosh", "Pop", "Error", "Swoop", "Anchor", "Actuator", "PuzzleSolved", "PlaySound", "ButtonSound", "BackSound", "Success", "Music1", "Music2" }) {
            Sounds[name] = Make(name, root, typeof(AudioSource)).GetComponent<AudioSource>();
        }
        Music = Make("Music", root, typeof(MusicControl)).GetComponent<MusicControl>();
        Music.MusicFile1 = Sounds["Music1"];
        Music.MusicFile2 = Sounds["Music2"];
        Music.MusicFile1.volume = Music.MusicFile2.volume = 0;

        GameObject canvas = Make("Canvas", root, typeof(GetRank));
        MainUI = Make("MainUI", canvas.transform);
        GameUI = Make("GameUI", canvas.transform, typeof(DOTweenAnimation));
        EndUI = Make("EndUI", canvas.transform);
        GameUI.SetActive(false);
        EndUI.SetActive(false);

        Network = Make("NodeNetwork", root, typeof(NodeNetwork)).GetComponent<NodeNetwork>();
        GameObject bgNode = Make("BackgroundNode", prefabs, typeof(SpriteRenderer), typeof(NodesBG));
        NodesBG nodesBG = bgNode.GetComponent<NodesBG>();
        nodesBG.sr = bgNode.GetComponent<SpriteRenderer>();
        nodesBG.rr = Make("Ring", bgNode.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        Network.NN = setup;
        Network.node = nodesBG;
        Network.numNodes = 12;
        Network.nodeColor = new Color32(255, 255, 255, 60);
        Network.nodeFade = new[] { new Color32(120, 200, 120, 0), new Color32(230, 210, 90, 0), new Color32(170, 120, 220, 0) };
        Network.LineColor = new Color(1, 1, 1, 1);
        Network.lineTex = new Texture2D();
        Network.SfxSolved = Sounds["PuzzleSolved"];

        GameObject screenColliders = Make("ScreenColliders", root, typeof(GenerateColliders));
        // The colliders sit on layer 10, and the mask 1 << 10 = 1024 selects that layer alone;
        // Puzzle.obstacles uses the same mask, so the three values must change together.
        screenColliders.layer = 10;
        screenColliders.GetComponent<GenerateColliders>().obstacles = 1 << 10;
        Transform preview = Make("PreviewBG", root).transform;
        Make("Background", preview, typeof(SpriteRenderer));
        preview.gameObject.SetActive(false);
        GameObject shadowCam = Make("ShadowCam", root);
        shadowCam.SetActive(false);
        Make("LeanTouch", root, typeof(LeanTouch));

        GM = Make("GameManager", root, typeof(GameManager)).GetComponent<GameManager>();
        Levels = Make("Levels", root, typeof(LevelsJSON)).GetComponent<LevelsJSON>();
        Puzzle = Make("Puzzle", root, typeof(Puzzle)).GetComponent<Puzzle>();

        // The menu
        GM.logo = Make("Logo", MainUI.transform, typeof(Image)).GetComponent<Image>();
        GM.colorCycle = new[] { new Color(0.47f, 0.78f, 0.47f), new Color(0.9f, 0.82f, 0.35f), new Color(0.67f, 0.47f, 0.86f) };
        GameObject buttonPrefab = Make("LevelButton", prefabs, typeof(Image), typeof(Button));
        Make("Number", buttonPrefab.transform, typeof(Text));
        Make("Moves", buttonPrefab.transform, typeof(Text)).GetComponent<Text>().enabled = false;
        Make("Shape", buttonPrefab.transform, typeof(Image)).GetComponent<Image>().enabled = false;
        Levels.buttonPrefab = buttonPrefab;
        Levels.ShapeContent = Make("ShapeContent", MainUI.transform);
        Levels.ShapePie = Make("ShapePie", MainUI.transform, typeof(Image)).GetComponent<Image>();
        Levels.ShapePieText = Text("ShapePieText", MainUI);
        Levels.WalkContent = Make("WalkContent", MainUI.transform);
        Levels.WalkPie = Make("WalkPie", MainUI.transform, typeof(Image)).GetComponent<Image>();
        Levels.WalkPieText = Text("WalkPieText", MainUI);
        Levels.ExpertContent = Make("ExpertContent", MainUI.transform);
        Levels.ExpertPie = Make("ExpertPie", MainUI.transform, typeof(Image)).GetComponent<Image>();
        Levels.ExpertPieText = Text("ExpertPieText", MainUI);
        Levels.Unlock1 = Make("Unlock1", MainUI.transform);
        Levels.Unlock2 = Make("Unlock2", MainUI.transform);
        Levels.solvedColor = new Color(0.2f, 0.2f, 0.2f);
        Levels.lineColor = new Color(0.47f, 0.78f, 0.47f);
        Levels.puzz = Puzzle;
        Levels.NodeNetwork = Network;
        Levels.ButtonSound = Sounds["ButtonSound"];
        // FromJsonOverwrite fills the existing puzzles object in place rather than replacing it,
        // with the text from the command-line file or Levels.json.
        JsonUtility.FromJsonOverwrite(levelsJson, Levels.puzzles);

        GM.LJ = Levels;
        GM.NodeNetwork = Network;
        GM.MC = Music;
        GM.MusicFile = Sounds["Music1"];
        GM.MusicFile2 = Sounds["Music2"];
        GM.SfxClick = Puzzle.SfxClick = Sounds["Click"];
        GM.SfxClack = Puzzle.SfxClack = Sounds["Clack"];
        GM.Swoosh = Puzzle.SfxSwoosh = Sounds["Swoosh"];
        GM.Pop = Puzzle.SfxPop = Sounds["Pop"];
        GM.Error = Puzzle.SfxError = Sounds["Error"];
        GM.Swoop = Puzzle.SfxSwop = Sounds["Swoop"];
        GM.Anchor = Puzzle.SfxAnchor = Sounds["Anchor"];
        GM.Actuator = Puzzle.SfxActuator = Sounds["Actuator"];
        GM.Success = Puzzle.SfxSuccess = Sounds["Success"];
        GM.PlaySound = Puzzle.SfxPlay = Sounds["PlaySound"];
        GM.PuzzleSolved = Sounds["PuzzleSolved"];
        GM.ButtonSound = Sounds["ButtonSound"];
        GM.BackSound = Sounds["BackSound"];
        GM.shareImage = new Texture2D();
        GM.MusicToggle = Toggle("Music", true, GM.Music);
        GM.SoundToggle = Toggle("Sound", true, GM.Sound);
        GM.BatteryToggle = Toggle("Battery", false, GM.Battery);
        GM.PressureToggle = Toggle("Pressure", false, GM.Pressure);
        GM.HapticToggle = Toggle("Haptic", true, GM.Haptic);
        GM.iCloudToggle = Toggle("iCloud", true, GM.iCloud);
        GM.ColorToggle = Toggle("Color", false, GM.Color);
        Button("Review", MainUI, GM.Review);
        Button("Facebook", MainUI, GM.Facebook);
        Button("Twitter", MainUI, GM.Twitter);
        Button("Share", MainUI, GM.MyShare);

        // The puzzle and its screens
        Button("Back", GameUI, () => {
            Sounds["BackSound"].Play();
            Puzzle.CleanupPuzzle();
        });
        Button("Reset", GameUI, Puzzle.ResetPuzzle);
        Puzzle.MoveCounter = Text("MoveCounter", GameUI);
        Puzzle.TutText = Make("TutText", GameUI.transform, typeof(Text), typeof(DOTweenAnimation));
        // Building the object with RectTransform makes that its transform, so the cast holds; Make
        // would give a plain Transform, which is why the parent and the animation are added by
        // hand.
        Puzzle.TutTouch = (RectTransform)new GameObject("TutTouch", typeof(RectTransform)).transform;
        Puzzle.TutTouch.SetParent(GameUI.transform);
        Puzzle.TutTouch.gameObject.AddComponent<DOTweenAnimation>();
        Puzzle.TutText.SetActive(false);
        Puzzle.TutTouch.gameObject.SetActive(false);
        Levels.CompletedText = Text("Completed", EndUI);
        Levels.Perfect = Text("Perfect", EndUI);
        Levels.Best = Text("Best", EndUI);
        Levels.Previous = Text("Previous", EndUI);
        Levels.EndPie = Make("EndPie", EndUI.transform, typeof(Image)).GetComponent<Image>();
        Levels.PercentText = Text("Percent", EndUI);
        canvas.GetComponent<GetRank>().RankText = Text("Rank", EndUI);
        Puzzle.NextButton = Button("Next", EndUI, () => {
            EndUI.SetActive(false);
            Puzzle.NextPuzzle();
        });
        Button("Replay", EndUI, () => {
            EndUI.SetActive(false);
            Puzzle.ThisPuzzle();
        });

        Puzzle.NN = setup;
        Puzzle.Levels = Levels;
        Puzzle.GM = GM;
        Puzzle.NodeNetwork = Network;
        Puzzle.MC = Music;
        Puzzle.ShadowCam = shadowCam;
        Puzzle.ScreenColliders = screenColliders;
        Puzzle.PreviewBG = preview;
        Puzzle.MainUI = MainUI;
        Puzzle.GameUI = GameUI;
        Puzzle.EndUI = EndUI;
        Puzzle.lineTex = new Texture2D();
        Puzzle.selectTex = new Texture2D();
        Puzzle.easeType = Ease.OutBack;
        // 1 << 8 = 256 selects layer 8, the layer NodePrefab puts every node template on.
        Puzzle.puzzleLayer = 1 << 8;
        Puzzle.obstacles = 1 << 10;
        Puzzle.LineColor = new Color32(255, 255, 255, 255);
        Puzzle.SelectColor = new Color32(255, 255, 255, 160);
        Puzzle.NodeRingColor = new Color32(255, 255, 255, 255);
        Puzzle.TargetAreaColor = new Color32(255, 255, 255, 90);
        Puzzle.TargetReachedColor = new Color32(120, 200, 120, 255);
        Puzzle.PrevBGColor = new Color32(40, 40, 40, 255);
        Puzzle.PrevBGSuccessColor = new Color32(120, 200, 120, 255);
        // nodeColors and colorBlind each hold five colors, as many as the Mark0 to Mark4 sprites
        // in CBimages.
        Puzzle.nodeColors = new[] { new Color32(120, 200, 120, 255), new Color32(230, 210, 90, 255), new Color32(170, 120, 220, 255), new Color32(90, 150, 230, 255), new Color32(90, 220, 220, 255) };
        Puzzle.colorBlind = new[] { new Color32(0, 158, 115, 255), new Color32(240, 228, 66, 255), new Color32(204, 121, 167, 255), new Color32(0, 114, 178, 255), new Color32(86, 180, 233, 255) };
        Puzzle.CBimages = Enumerable.Range(0, 5).Select(i => new Sprite { name = "Mark" + i }).ToArray();
        // One template per node type, built in this order under the inactive prefabs.
        Puzzle.Prefabs = new[] { "Normal", "Anchor", "Actuator" }.Select(NodePrefab).ToArray();
        Puzzle.Lightning = Make("Lightning", prefabs, typeof(LightningBoltScript), typeof(LineRenderer));

        scene.SetActive(true);
    }

    GameObject NodePrefab(string type) {
        GameObject node = Make(type, prefabs, typeof(SpriteRenderer), typeof(CircleCollider2D), typeof(NodeData));
        // Layer 8 is the one puzzleLayer selects. The 0.2-unit circle collider is what a touch on
        // a node can hit, and the Mark child starts with its renderer off.
        node.layer = 8;
        node.GetComponent<CircleCollider2D>().radius = 0.2f;
        Make("Fill", node.transform, typeof(SpriteRenderer));
        Make("Mark", node.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().enabled = false;
        return node;
    }

    /// <summary>
    /// Creates a named object under parent and adds the given components in order. The new object
    /// is active itself, so it runs only when every parent up to the root is active.
    /// </summary>
    static GameObject Make(string name, Transform parent, params Type[] components) {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    static Text Text(string name, GameObject parent) => Make(name, parent.transform, typeof(Text)).GetComponent<Text>();

    /// <summary>
    /// Registers the button under its name in Controls, so Press can click it by name; a later
    /// button with the same name would replace it there.
    /// </summary>
    Button Button(string name, GameObject parent, UnityAction onClick) {
        var button = Make(name, parent.transform, typeof(Button)).GetComponent<Button>();
        button.onClick.AddListener(onClick);
        Controls[name] = button;
        return button;
    }

    Toggle Toggle(string name, bool isOn, UnityAction<bool> onValueChanged) {
        var toggle = Make(name, MainUI.transform, typeof(Toggle)).GetComponent<Toggle>();
        // The starting value is set before the listener is attached, so building the menu calls
        // none of GameManager's handlers.
        toggle.isOn = isOn;
        toggle.onValueChanged.AddListener(onValueChanged);
        Controls[name] = toggle;
        return toggle;
    }

    // The level buttons, named by their menu and number: Shape1, Walk1, Expert1, ...
    public IEnumerable<(string name, Button button)> LevelButtons() =>
        new[] { Levels.ShapeContent, Levels.WalkContent, Levels.ExpertContent }.SelectMany(content => Enumerable.Range(0, content.transform.childCount)
            .Select(i => (content.name.Replace("Content", "") + (i + 1), content.transform.GetChild(i).GetComponent<Button>())));

    // What a level button shows: its texts, or that it is locked.
    public static string Label(Button button) =>
        button.interactable ? string.Join(" | ", button.GetComponentsInChildren<Text>().Where(t => t.enabled).Select(t => t.text)) : "locked";

    /// <summary>
    /// Ordered by id so Screen lists the nodes stably and Tap(int) searches the same set. As in
    /// Unity, GetComponentsInChildren leaves out inactive objects by default.
    /// </summary>
    public IEnumerable<NodeData> Nodes => Puzzle.GetComponentsInChildren<NodeData>().OrderBy(n => n.id);

    // Runs a frame, then more until nothing is pending but endless loops.
    public void Settle() {
        // The first frame runs even when nothing is busy.
        Host.Frame();
        // The cap of 60 × 600 = 36,000 further frames ends the loop if Host.Busy never clears.
        // That is ten minutes at the 1/60 s that Wait counts per frame.
        for (int i = 0; i < 60 * 600 && Host.Busy; i++) Host.Frame();
    }

    public void Wait(float seconds) {
        // Counts each frame as 1/60 s, so 0.5 runs about 30 frames before settling; zero or a
        // negative value runs none and only settles.
        for (float t = 0; t < seconds; t += 1f / 60) Host.Frame();
        Settle();
    }

    // A finger touches the world point for a few frames and lifts.
    public void Tap(float x, float y) {
        // Projects through the main camera into screen pixels, the space the touches use.
        Vector2 p = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0));
        // Six frames with one touch each: Began on the first, Stationary on the next four and
        // Ended on the sixth. All use fingerId 0, so they read as one finger.
        for (int i = 0; i < 6; i++) {
            // Clearing before each frame keeps exactly one touch in the list.
            Input.touches.Clear();
            Input.touches.Add(new Touch { fingerId = 0, position = p, phase = i == 0 ? TouchPhase.Began : i == 5 ? TouchPhase.Ended : TouchPhase.Stationary, pressure = 1, maximumPossiblePressure = 1 });
            Host.Frame();
        }
        // Without this, the last Ended touch would stay in the list for the frames Settle runs.
        Input.touches.Clear();
        Settle();
    }

    public void Tap(int node) {
        // First throws InvalidOperationException when no active node has that id.
        Vector3 p = Nodes.First(n => n.id == node).transform.position;
        Tap(p.x, p.y);
    }

    // Clicks a button or flips a toggle as a tap on it would; says why when it can't.
    public string Press(string name) {
        // A named control wins over a level button of the same name. When no level button matches,
        // FirstOrDefault gives the default tuple, whose button is null, and the next line reports
        // that.
        Selectable control = Controls.TryGetValue(name, out Selectable c) ? c : LevelButtons().FirstOrDefault(b => b.name == name).button;
        if (control == null) return "no button named " + name;
        // An inactive or disabled control is refused, since a tap could not reach it.
        if (!control.gameObject.activeInHierarchy || !control.interactable) return name + " is not interactable";
        // In Unity UI, assigning a changed isOn raises onValueChanged, so the toggle's handler
        // runs as it would on a real tap.
        if (control is Toggle toggle) toggle.isOn = !toggle.isOn;
        else ((Button)control).onClick.Invoke();
        // Success returns null, which the console loop takes as the signal to print the screen.
        Settle();
        return null;
    }

    // The screen as text: the screens shown, every active text, the controls, and the puzzle's nodes.
    public string Screen() {
        var s = new StringBuilder("screen:");
        // Uses each screen's own activeSelf flag, giving for example "screen: MainUI" or "screen:
        // GameUI EndUI".
        foreach (GameObject ui in new[] { MainUI, GameUI, EndUI }.Where(ui => ui.activeSelf)) s.Append(" " + ui.name);
        s.AppendLine();
        var levels = LevelButtons().ToList();
        // Texts inside a level button are left out here and shown through Label instead. Texts on
        // inactive objects are skipped as well, so hidden screens add nothing.
        foreach (Text text in root.GetComponentsInChildren<Text>().Where(t => t.enabled && !levels.Any(b => t.transform.parent == b.button.transform))) {
            s.AppendLine($"  {text.name}: {text.text}");
        }
        // One line per visible level button, such as "Shape1: locked".
        foreach (var level in levels.Where(b => b.button.gameObject.activeInHierarchy)) s.AppendLine($"  {level.name}: {Label(level.button)}");
        foreach (GameObject unlock in new[] { Levels.Unlock1, Levels.Unlock2 }.Where(u => u.activeInHierarchy)) s.AppendLine($"  {unlock.name} shown");
        foreach (Selectable control in Controls.Values.Where(c => c.gameObject.activeInHierarchy)) {
            // Lines read like "[Music on]" or "[Next disabled]"; plain buttons get no on or off.
            s.AppendLine($"  [{control.name}{(control is Toggle t ? (t.isOn ? " on" : " off") : "")}{(control.interactable ? "" : " disabled")}]");
        }
        foreach (NodeData node in Nodes) {
            // Positions print with at most two decimals: 1.5 stays 1.5, 2.0 prints as 2 and 1.237
            // prints as 1.24.
            s.AppendLine($"  node {node.id} {node.NodeType} at ({node.transform.position.x:0.##}, {node.transform.position.y:0.##})");
        }
        return s.ToString();
    }
}
