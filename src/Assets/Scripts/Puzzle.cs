/*
 * Builds one puzzle level from LevelsJSON data and runs it: a polyline drawn through draggable
 * node objects, a preview of the target shape or goal rectangles, optional obstacles, and
 * lightning bolts linking actuator nodes to nodes of the same colour. FingerDown picks a node,
 * works out the grid-snapped point it would flip to and tests the move against obstacles;
 * FingerSet shows or hides that proposal, and FingerUp animates it. Actuator then moves the linked
 * nodes one at a time before EndMove runs CheckSolved. All handlers share the tweened linePoints
 * list, the allow flag turns on per-frame redrawing and the play flag turns on input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Lean.Touch;
using Lean.Localization;
using DigitalRuby.LightningBolt;
using Vectrosity;
using TapticPlugin;
using UnityEngine.UI;
using System;
using System.Linq;
using CloudOnce;

/// <summary>
/// Node objects, bolts and puzzleLine are drawn relative to this object's transform, and in
/// floating puzzles the whole transform is moved after each move so the shape stays centred.
/// </summary>
public class Puzzle : MonoBehaviour
{
    /// <summary>
    /// NN supplies the screen-space line thickness and the ScreenTall flag that selects the
    /// tutorial hint positions.
    /// </summary>
    public Setup NN;
    public LevelsJSON Levels;
    public GameManager GM;
    public NodeNetwork NodeNetwork;
    public GameObject ShadowCam;

    /// <summary>
    /// puzzleLine draws the player's path through linePoints. selectionLine shows the pending move
    /// as pairs of points, one segment per pair. previewLine draws either the solution shape or the
    /// goal rectangles.
    /// </summary>
    VectorLine puzzleLine, selectionLine, previewLine;
    /// <summary>
    /// closed makes the path a loop. floating re-centres the puzzle after every move and judges the
    /// solution relative to the bounding-box centre. shapeMatch is set when the level has no goal
    /// rectangles. play enables touch input, preview makes LateUpdate redraw previewLine, and march
    /// scrolls the preview texture.
    /// </summary>
    bool closed, floating, strict, shapeMatch, play, preview, march;
    /// <summary>
    /// While true, LateUpdate redraws puzzleLine every frame so tweened linePoints show on screen;
    /// it is raised during animations and lowered once they settle.
    /// </summary>
    public bool allow;
    /// <summary>
    /// This is the level's own array, so writes through it (autoCreate positions and the WRITE_
    /// flags) change the loaded level data itself.
    /// </summary>
    Nodes[] nodes;
    GameObject Obstacles;
    /// <summary>
    /// Goal rectangles in the puzzle's local space; an empty array turns the level into a
    /// shape-matching puzzle.
    /// </summary>
    Rect[] goals;

    public float LineWidth = 10f;

    public Color32 LineColor, SelectColor, NodeRingColor, TargetAreaColor, TargetReachedColor, PrevBGColor, PrevBGSuccessColor;
    /// <summary>
    /// Both palettes and CBimages are indexed by the integer value of a node's NodeColor, so every
    /// colour used by a level needs an entry in each.
    /// </summary>
    public Color32[] nodeColors, colorBlind;
    public Sprite[] CBimages;
    public Texture2D lineTex;
    public Ease easeType;

    /// <summary>
    /// Node positions in the puzzle transform's local space, in node order, with the closing copy
    /// of point 0 at the end for closed puzzles. DOTween animates these entries directly and
    /// puzzleLine is drawn from them.
    /// </summary>
    [HideInInspector] public List<Vector3> linePoints;

    /// <summary>
    /// Spawned node objects in node order. Each one is named after its index, and the selection
    /// code compares names against selectedMarker.
    /// </summary>
    List<GameObject> nodeObj;

    /// <summary>
    /// Index into Levels.puzzles.puzzle, used for reloading and scoring; realID is the number
    /// parsed from the level's Name and drives the tutorial text.
    /// </summary>
    int PUZZLE;

    /// <summary>
    /// Base animation length in seconds; the entrance uses twice this value and each move uses it
    /// once.
    /// </summary>
    public float elastoTime = 2f;
    /// <summary>
    /// Flip targets are rounded to multiples of this value. For example, with 0.5 a raw x of 0.74
    /// becomes 0.74 / 0.5 = 1.48, rounds to 1, and ends up as 0.5.
    /// </summary>
    public float gridSize = 0.5f;
    public float textureScale = 4f;

    /// <summary>
    /// Scale applied to the pressed node's sprite while it is held.
    /// </summary>
    Vector3 scaleUp = new Vector3(2, 2, 2);
    /// <summary>
    /// targetPoint is the snapped destination of the pressed node. baseTarget is where the puzzle
    /// transform moves after that move in floating puzzles and stays zero otherwise. puzzleInit is
    /// the point nodes fly out from on setup and collapse into on cleanup.
    /// </summary>
    Vector3 targetPoint, baseTarget, puzzleInit = new Vector3(0f, -1.35f, 0f);
    /// <summary>
    /// Amount subtracted from spawn and collapse positions in non-floating puzzles so they line up
    /// with the shape's bounding-box centre; it stays zero for floating puzzles because the
    /// transform itself is moved.
    /// </summary>
    Vector3 centroidOffset = Vector3.zero;

    /// <summary>
    /// Indexed by the integer value of NodeType, so prefab order has to follow that enum.
    /// </summary>
    public GameObject[] Prefabs;
    public GameObject Lightning;

    /// <summary>
    /// closestIndex is the node index being moved. fingerId is the LeanTouch index of the finger
    /// holding it, or -1 when no node is held, which is also what CleanupPuzzle and ResetPuzzle
    /// check before running.
    /// </summary>
    int closestIndex, fingerId = -1;

    /// <summary>
    /// Name of the pressed node's collider, which is its index as a string; null means no selection
    /// is active.
    /// </summary>
    string selectedMarker = null;

    SpriteRenderer selectedImage;

    public AudioSource SfxClick, SfxClack, SfxSwoosh, SfxPop, SfxError, SfxSwop, SfxAnchor, SfxActuator, SfxSuccess, SfxPlay;

    /// <summary>
    /// Nodes that follow an actuator move, in bolt order, filled in FingerDown and processed by
    /// Actuator after FingerUp.
    /// </summary>
    List<GameObject> myactuate = new List<GameObject>();

    /// <summary>
    /// canMove holds the result of the obstacle tests for the current press. zoomed records whether
    /// the node is enlarged in pressure mode.
    /// </summary>
    bool canMove, success, zoomed;

    /// <summary>
    /// The current scale tween on the selected sprite; it is completed and killed before a new one
    /// starts so two scale tweens never run together.
    /// </summary>
    Tween nodeScale;

    /// <summary>
    /// Transform position right after setup, restored by ResetPuzzle.
    /// </summary>
    Vector3 puzzleReset;

    GameObject go;

    public GameObject MainUI, GameUI, EndUI;

    public Button NextButton;

    NodeData selectedData;

    /// <summary>
    /// Local position of the pressed node before it was lifted in front of the others; it is
    /// restored when the move is refused or the finger leaves the node.
    /// </summary>
    Vector3 originalPos;

    /// <summary>
    /// puzzleLayer is the mask for node colliders under the finger; obstacles is the mask for the
    /// linecasts that block moves.
    /// </summary>
    public LayerMask puzzleLayer, obstacles;

    /// <summary>
    /// Number of accepted moves in the current attempt, shown in the counter and passed to
    /// ScoreCheck.
    /// </summary>
    int move;

    /// <summary>
    /// The solution positions of each node; in floating puzzles they are re-centred and scaled for
    /// the small preview.
    /// </summary>
    List<Vector3> previewPoints;

    public Texture selectTex;

    public Transform PreviewBG;

    public GameObject TutText;
    public RectTransform TutTouch;

    /// <summary>
    /// usedx flags solution entries already matched and usedi flags line points already matched, so
    /// each node and each solution slot counts once; the 2 variants track the alternative
    /// Solution2.
    /// </summary>
    bool[] usedx, usedi, usedx2, usedi2;

    /// <summary>
    /// Added to every line point before comparing with solutions; in floating puzzles it shifts
    /// points so the bounding-box centre is the origin.
    /// </summary>
    Vector2 solutionOffset;
    /// <summary>
    /// Per-check match counts: forward and mirrored matches against Solution, and the same pair
    /// against Solution2.
    /// </summary>
    int solved, solvedrev, solved2, solvedrev2;

    /// <summary>
    /// The same one-to-one bookkeeping for mirrored matches, where a point matches the negated
    /// solution position; these arrays are only allocated for open paths.
    /// </summary>
    bool[] usedxrev, usedirev, usedxrev2, usedirev2;

    public Text MoveCounter;

    public MusicControl MC;

    public GameObject ScreenColliders;

    /// <summary>
    /// Goals reached so far in this attempt; a goal stays reached across later moves until
    /// ResetPuzzle clears the array.
    /// </summary>
    bool[] solvedGoals;

    /// <summary>
    /// Blocks repeated NextPuzzle or ThisPuzzle presses until SetupPuzzle clears it.
    /// </summary>
    bool buttonClick;

    int realID;

    /// <summary>
    /// When set on a floating puzzle, EnablePlay hides the network and background and saves a
    /// screenshot of the preview.
    /// </summary>
    public bool capture;

    /// <summary>
    /// When set, CheckSolved writes the current placement back into the level data: WRITE_WALUES
    /// into solutions or goal rectangles, WRITE_BACKWARDS into start positions.
    /// </summary>
    public bool WRITE_WALUES, WRITE_BACKWARDS;

    /// <summary>
    /// The handlers are subscribed here and removed in OnDisable, so touches reach this puzzle only
    /// while the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        LeanTouch.OnFingerDown += FingerDown;
        LeanTouch.OnFingerUp += FingerUp;
        LeanTouch.OnFingerSet += FingerSet;
    }

    private void OnDisable()
    {
        LeanTouch.OnFingerDown -= FingerDown;
        LeanTouch.OnFingerUp -= FingerUp;
        LeanTouch.OnFingerSet -= FingerSet;
    }

    /// <summary>
    /// Builds the level at the given list index: it reads its flags, spawns nodes, line, bolts,
    /// obstacles and preview, and queues entrance tweens. EnablePlay runs after 4 × elastoTime to
    /// hand control to the player. Nothing is built when the index check fails.
    /// </summary>
    public void SetupPuzzle(int level)
    {
        MainUI.SetActive(false);
        TutTouch.gameObject.SetActive(false);
        TutText.SetActive(false);

        // The menu colour animation pauses during play and resumes when the main UI is shown
        // again.
        GM.colorSequence.Pause();

        move = 0;
        // The localized "Moves" text is a format string with a {0} slot for the count.
        MoveCounter.text = string.Format(LeanLocalization.GetTranslationText("Moves"), 0);

        // The body only runs when level passes this bound; otherwise the menu has already been
        // hidden and no puzzle is built.
        if (level <= Levels.puzzles.puzzle.Length)
        {
            PUZZLE = level;
            success = false;

            linePoints = new List<Vector3>();
            previewPoints = new List<Vector3>();
            nodeObj = new List<GameObject>();

            closed = Levels.puzzles.puzzle[PUZZLE].PuzzleClosed;
            floating = Levels.puzzles.puzzle[PUZZLE].PuzzleFloating;
            strict = Levels.puzzles.puzzle[PUZZLE].PuzzleStrict;

            nodes = Levels.puzzles.puzzle[PUZZLE].Nodes;
            goals = Levels.puzzles.puzzle[PUZZLE].Goals;

            // No goals means success is judged by matching the solution shape; otherwise it is
            // judged by reaching the rectangles.
            if (goals.Length == 0)
            {
                shapeMatch = true;
            }
            else
            {
                shapeMatch = false;
            }

            solvedGoals = new bool[goals.Length];

            // The join setting is only used by the floating preview line.
            Joins join = Levels.puzzles.puzzle[PUZZLE].join;

            // int.Parse throws FormatException if the level Name is not an integer, which would
            // stop setup here.
            realID = int.Parse(Levels.puzzles.puzzle[PUZZLE].Name);

            buttonClick = false;

            // Music track 2 plays for Walk levels and track 1 for every other menu group.
            if (Levels.puzzles.puzzle[PUZZLE].menu == LevelsJSON.MenuGroups.Shape)
            {
                MC.MusicPlay(1);
            }
            else if (Levels.puzzles.puzzle[PUZZLE].menu == LevelsJSON.MenuGroups.Walk)
            {
                MC.MusicPlay(2);
            }
            else
            {
                MC.MusicPlay(1);
            }
            
            ScreenColliders.SetActive(true);

            // The top screen collider is placed at one of two prepared positions, depending on
            // whether the puzzle floats.
            if (floating)
            {
                ScreenColliders.GetComponent<GenerateColliders>().colliders["Top"].position = ScreenColliders.GetComponent<GenerateColliders>().shape;
            }
            else
            {
                ScreenColliders.GetComponent<GenerateColliders>().colliders["Top"].position = ScreenColliders.GetComponent<GenerateColliders>().walk;
            }

            // Obstacles is also checked in CleanupPuzzle and DeleteStuff, and DeleteStuff resets
            // it to null so a level without obstacles does not inherit the previous one.
            if (Levels.puzzles.puzzle[PUZZLE].Obstacles != null)
            {
                Obstacles = Instantiate(Levels.puzzles.puzzle[PUZZLE].Obstacles);
            }

            if (Obstacles)
            {
                SpriteRenderer[] so = Obstacles.GetComponentsInChildren<SpriteRenderer>();
                for (int i = 0; i < so.Length; i++)
                {
                    // With From(), each obstacle sprite starts fully transparent and fades back to
                    // its own alpha after a delay of 2 × elastoTime.
                    so[i].DOFade(0f, elastoTime * 2).From().SetDelay(elastoTime * 2);
                }
            }

            baseTarget = Vector3.zero;

            for (int i = 0; i < nodes.Length; i++)
            {
                // autoCreate spaces the nodes evenly on a circle and overwrites their stored start
                // positions; for example, 4 nodes with startAngle 0 get angles 0, 90, 180 and 270.
                if (Levels.puzzles.puzzle[PUZZLE].autoCreate)
                {
                    float angle = i * (360f / nodes.Length) + Levels.puzzles.puzzle[PUZZLE].startAngle;
                    Vector3 posi = GetPointOnCircle(Vector2.zero, Levels.puzzles.puzzle[PUZZLE].radius, angle);
                    linePoints.Add(posi);
                    nodes[i].Node.x = posi.x;
                    nodes[i].Node.y = posi.y;
                }
                else
                {
                    linePoints.Add(new Vector3(nodes[i].Node.x, nodes[i].Node.y, 0f));
                }

                // previewPoints keeps the solution layout; it is used both for the preview line
                // and for the floating preview's scale.
                previewPoints.Add(new Vector3(nodes[i].Solution.x, nodes[i].Solution.y, 0f));
            }

            // Floating puzzles move the transform so the bounding-box centre of the points sits at
            // puzzleInit. Non-floating ones leave the transform alone and keep the offset to apply
            // to spawn positions.
            if (floating)
            {
                transform.localPosition = FindCentroid(linePoints);
                puzzleReset = transform.localPosition;
                centroidOffset = Vector3.zero;
            }
            else
            {
                centroidOffset = FindCentroid(linePoints);
                puzzleReset = transform.localPosition;
            }

            // LineWidth is converted into the thickness the line library needs, and the same
            // thickness is used for all three lines.
            float thickness = NN.ScreenSpaceWidth(LineWidth);

            puzzleLine = new VectorLine("PuzzleLine", linePoints, lineTex, thickness, LineType.Continuous, Joins.None);

            // n is taken before a closed path gets its closing point, so it equals the node count
            // and is safe for indexing nodes below.
            int n = linePoints.Count;

            // A closed path repeats point 0 at the end. The selection, reset and actuator code all
            // treat index Count - 1 as that copy.
            if (closed)
            {
                puzzleLine.points3.Add(linePoints[0]);
            }

            // Setting the draw transform makes linePoints local coordinates that follow the puzzle
            // transform as it moves.
            puzzleLine.drawTransform = transform;
            puzzleLine.layer = 9;
            puzzleLine.SetColor(LineColor);
            puzzleLine.continuousTexture = true;
            puzzleLine.Draw3D();
            // Line meshes are kept out of shadows and light or reflection probes; the same
            // settings are applied to the other two lines.
            puzzleLine.rectTransform.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            puzzleLine.rectTransform.GetComponent<MeshRenderer>().receiveShadows = false;
            puzzleLine.rectTransform.GetComponent<MeshRenderer>().lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            puzzleLine.rectTransform.GetComponent<MeshRenderer>().reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            for (int i = 0; i < n; i++)
            {
                // Each node gets its own depth step of 0.01 so overlapping nodes sort
                // consistently; anchors sit at depth zero.
                Vector3 offset = new Vector3(0, 0, (i + 1) * .01f);

                if (nodes[i].NodeType == LevelsJSON.NodeTypes.Anchor)
                {
                    offset = Vector3.zero;
                }

                // Nodes spawn at the shared start point, corrected by the centroid offset, and
                // then tween out to their places.
                go = Instantiate(Prefabs[(int)nodes[i].NodeType], puzzleInit - centroidOffset - offset, Quaternion.identity);
                go.transform.SetParent(transform);
                
                // Sprite 0 is the ring, sprite 1 the colour fill and sprite 2 the colour-blind
                // symbol, which is only enabled in colour-blind mode.
                go.GetComponentsInChildren<SpriteRenderer>()[0].color = NodeRingColor;
                if (!GM.colorBlind)
                {
                    go.GetComponentsInChildren<SpriteRenderer>()[1].color = nodeColors[(int)nodes[i].NodeColor];
                }
                else
                {
                    go.GetComponentsInChildren<SpriteRenderer>()[1].color = colorBlind[(int)nodes[i].NodeColor];
                    go.GetComponentsInChildren<SpriteRenderer>()[2].sprite = CBimages[(int)nodes[i].NodeColor];
                    go.GetComponentsInChildren<SpriteRenderer>()[2].enabled = true;
                }
                
                // All three sprites fade in from transparent after a delay of elastoTime.
                go.GetComponentsInChildren<SpriteRenderer>()[0].DOFade(0f, elastoTime * 2).From().SetDelay(elastoTime);
                go.GetComponentsInChildren<SpriteRenderer>()[1].DOFade(0f, elastoTime * 2).From().SetDelay(elastoTime);
                go.GetComponentsInChildren<SpriteRenderer>()[2].DOFade(0f, elastoTime * 2).From().SetDelay(elastoTime);

                // The name is the node index; FingerUp and the selection checks compare names to
                // identify the pressed node.
                go.name = i.ToString();

                go.GetComponent<NodeData>().NodeColor = nodes[i].NodeColor;
                go.GetComponent<NodeData>().NodeType = nodes[i].NodeType;
                go.GetComponent<NodeData>().id = i;

                // The z is the negated offset, so later nodes sit nearer the camera and the
                // pressed node can later be lifted in front of all of them.
                go.transform.DOLocalMove(new Vector3(linePoints[i].x, linePoints[i].y, -offset.z), elastoTime * 2).SetEase(Ease.OutBack).SetDelay(elastoTime * 2);

                nodeObj.Add(go);

            }

            // A copy of i is captured so each closure targets its own entry. With From(), each
            // point starts at the spawn point and springs back to its current value in step with
            // the node objects.
            for (int i = 0; i < linePoints.Count; i++)
            {
                int j = i;
                DOTween.To(() => linePoints[j], x => linePoints[j] = x, puzzleInit - transform.localPosition - centroidOffset, elastoTime * 2).From().SetEase(Ease.OutBack).SetDelay(elastoTime * 2);
            }

            DOVirtual.DelayedCall(elastoTime * 2, PlaySwoosh);

            // For each actuator, bolts chain through every other node of the same colour in index
            // order. For example, actuator 2 with matching nodes 0 and 4 gets the bolts 2→0 and
            // 0→4, and both are stored on node 2.
            int first = 0, sec = 0, total = 0;

            for (int i = 0; i < n; i++)
            {
                if (nodes[i].NodeType == LevelsJSON.NodeTypes.Actuator)
                {
                    first = i;
                    sec = 0;
                    for (int j = 0; j < n; j++)
                    {
                        if (i != j && nodes[i].NodeColor == nodes[j].NodeColor)
                        {
                            GameObject newBolt = Instantiate(Lightning);
                            newBolt.transform.SetParent(transform);
                            LightningBoltScript lbs = newBolt.GetComponent<LightningBoltScript>();
                            lbs.StartObject = nodeObj[first];
                            lbs.EndObject = nodeObj[j];
                            first = j;
                            if (!GM.colorBlind)
                            {
                                newBolt.GetComponent<LineRenderer>().endColor = nodeColors[(int)nodes[i].NodeColor];
                            }
                            else
                            {
                                newBolt.GetComponent<LineRenderer>().endColor = colorBlind[(int)nodes[i].NodeColor];
                            }
                            nodeObj[i].GetComponent<NodeData>().bolts.Add(lbs);

                            sec++;

                            // total ends as the largest number of bolts on any one actuator.
                            if (sec > total) total++;
                        }
                    }
                }
            }

            // One more slot is added for the pressed node itself. Each slot takes 4 selection
            // points (two segments), so two bolts give 3 × 4 = 12 points.
            total++;

            selectionLine = new VectorLine("SelectionLine", new List<Vector3>(total * 4), selectTex, thickness);
            selectionLine.layer = 9;
            selectionLine.drawTransform = ScreenColliders.transform;
            selectionLine.textureScale = textureScale;
            // The selection line starts invisible and inactive; FingerDown fills in its points and
            // colour, and FingerSet switches it on.
            selectionLine.SetColor(Color.clear);
            selectionLine.Draw3D();
            selectionLine.active = false;
            selectionLine.rectTransform.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            selectionLine.rectTransform.GetComponent<MeshRenderer>().receiveShadows = false;
            selectionLine.rectTransform.GetComponent<MeshRenderer>().lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            selectionLine.rectTransform.GetComponent<MeshRenderer>().reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // The selection line is drawn through ScreenColliders, so this offset places it in
            // front of the puzzle.
            ScreenColliders.transform.localPosition = new Vector3(0, 0, -.5f);

            // Floating puzzles show the solution as a small picture on PreviewBG instead of an
            // overlay at full size.
            if (floating)
            {

                PreviewBG.localScale = new Vector3(0.5f, 0.5f, 0.5f);

                float scaleDown = 1f;

                // The preview is scaled so the larger side of the padded bounding box becomes 4.5
                // units. For example, a box 3 wide and 1.5 high gives a factor of 4.5 / 3 = 1.5.
                Rect scale = FindMinMax(previewPoints);

                if (scale.width > scale.height)
                {
                    scaleDown = 4.5f / scale.width;
                }
                else
                {
                    scaleDown = 4.5f / scale.height;
                }

                for (int i = 0; i < previewPoints.Count; i++)
                {
                    // Points are shifted so the box centre becomes the origin before scaling,
                    // which keeps the preview centred on PreviewBG.
                    previewPoints[i] = (previewPoints[i] - (Vector3)scale.center) * scaleDown;
                }

                previewLine = new VectorLine("PreviewLine", previewPoints, lineTex, thickness * 0.5f, LineType.Continuous, join);

            if (closed)
            {
                previewLine.points3.Add(previewPoints[0]);
            }

            previewLine.drawTransform = PreviewBG;
            previewLine.SetColor(LineColor);
            previewLine.continuousTexture = true;
            previewLine.maxWeldDistance = 80;
            previewLine.Draw3D();

            // The tiling and offset show a middle part of the line texture. The offset tween
            // starts at (1, 0) and slides into place once the background has appeared.
            previewLine.rectTransform.GetComponent<Renderer>().material.mainTextureScale = new Vector2(0.8f, 1f);
            previewLine.rectTransform.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(0.1f, 0f);

            previewLine.rectTransform.GetComponent<Renderer>().material.DOOffset(new Vector2(1f, 0f), elastoTime * 2).From().SetEase(Ease.Linear).SetDelay(elastoTime * 4);

            PreviewBG.gameObject.SetActive(true);
            PreviewBG.GetComponentInChildren<SpriteRenderer>().color = PrevBGColor;
            // The background grows from zero to half scale with an overshoot, then also calls
            // EnablePlay.
            PreviewBG.DOScale(0, elastoTime * 2).From().SetEase(Ease.OutBack).SetDelay(elastoTime * 2).OnComplete(EnablePlay);
            }
            else
            {
            // Without a floating preview, goals are drawn as rectangle outlines, or, for shape
            // levels, the solution path is overlaid at full size.
            if (!shapeMatch)
            {
                // Each rectangle uses 8 points (4 segments), so goal i occupies segments 4i to
                // 4i+3. CheckSolved recolours goals by that same range.
                previewLine = new VectorLine("PreviewLine", new List<Vector3>(goals.Length * 8), selectTex, thickness);

                for (int i = 0; i < goals.Length; i++)
                {
                    previewLine.MakeRect(goals[i], i * 8);
                }
            }
            else
            {
                previewLine = new VectorLine("PreviewLine", previewPoints, selectTex, thickness, LineType.Continuous);

                if (closed)
                {
                    previewLine.points3.Add(previewPoints[0]);
                }
            }

            previewLine.SetColor(TargetAreaColor);
            previewLine.textureScale = textureScale * 2f;
            previewLine.Draw3D();

            // When point i+2 equals point i, the path doubles straight back, so segment i is
            // hidden to avoid drawing the same stretch twice.
            for (int i = 0; i < previewLine.points3.Count - 2; i++)
            {
                if ((previewLine.points3[i] == previewLine.points3[i + 2]))
                {
                    previewLine.SetColor(Color.clear, i);
                }
            }

            // march makes LateUpdate scroll the dashed preview texture; the tiling tween expands
            // it from zero height.
            march = true;
            previewLine.rectTransform.GetComponent<Renderer>().material.DOTiling(new Vector2(1f, 0f), elastoTime * 2).From().SetDelay(elastoTime * 2);
            }

            previewLine.rectTransform.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            previewLine.rectTransform.GetComponent<MeshRenderer>().receiveShadows = false;
            previewLine.rectTransform.GetComponent<MeshRenderer>().lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            previewLine.rectTransform.GetComponent<MeshRenderer>().reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // The same delay as the entrance animations, so the player gets control once they
            // finish.
            DOVirtual.DelayedCall(elastoTime * 4, EnablePlay);

            // allow keeps puzzleLine redrawing every frame while the entrance tweens move its
            // points.
            allow = true;

            if (GM.useShadows)
            {
                ShadowCam.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Stops per-frame redrawing, turns on input and shows the game UI, with tutorial text or a
    /// touch hint chosen by realID.
    /// </summary>
    void EnablePlay()
    {

        allow = false;
        play = true;
        preview = false;

        GameUI.SetActive(true);

        if (realID == 1)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial1");
            TutText.SetActive(true);
            // The touch hint offsets differ between tall and other screen layouts.
            if (!NN.ScreenTall)
            {
                TutTouch.anchoredPosition = new Vector2(0, -170);
            }
            else
            {
                TutTouch.anchoredPosition = new Vector2(0, -140);
            }
            TutTouch.gameObject.SetActive(true);
        }
        else if (realID == 2)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial2");
            TutText.SetActive(true);

            if (!NN.ScreenTall)
            {
                TutTouch.anchoredPosition = new Vector2(90, -80);
            }
            else
            {
                TutTouch.anchoredPosition = new Vector2(75, -65);
            }

            TutTouch.gameObject.SetActive(true);
        }
        else if (realID == 3)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial3");
            TutText.SetActive(true);
        } else if (realID == 4)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial4");
            TutText.SetActive(true);
        }
        else if (realID == 5)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial5");
            TutText.SetActive(true);
        }
        else if (realID == 6)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tutorial6");
            TutText.SetActive(true);
        }
        else if (realID == 28)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Fun");
            TutText.SetActive(true);
        }
        else if (realID == 14)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tut1");
            TutText.SetActive(true);
        }
        else if (realID == 15)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tut2");
            TutText.SetActive(true);
        }
        else if (realID == 16)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tut3");
            TutText.SetActive(true);
        }
        else if (realID == 78)
        {
            TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Tut4");
            TutText.SetActive(true);
        }

        // For capture, the network and background are hidden and the preview turns white; after 2
        // seconds the screenshot is saved under the level's realID.
        if (capture && floating)
        {
            NodeNetwork.gameObject.SetActive(false);
            PreviewBG.gameObject.SetActive(false);
            previewLine.SetColor(Color.white);
            DOVirtual.DelayedCall(2f, () => StartCoroutine(Capture(realID.ToString())));
        }
    }

    /// <summary>
    /// Runs when the player leaves the level (next false), or from CheckSolved two seconds after a
    /// win (next true). It hides UI, collapses nodes and line into the start point, fades
    /// obstacles, and calls DeleteStuff after 2 × elastoTime.
    /// </summary>
    public void CleanupPuzzle(bool next = false)
    {
        // A manual exit is only accepted during play with no node held and no win pending; a call
        // with next only proceeds after a success.
        if ((play && fingerId == -1 && !next && !success) || (next && success))
        {
            // nodeObj is null only before any level has been built, in which case this just
            // returns to the main menu.
            if (nodeObj != null)
            {
                if (realID < 8 || realID == 14 || realID == 15 || realID == 16 || realID == 78)
                {
                    if (TutText.activeSelf)
                    {
                        TutText.GetComponent<DOTweenAnimation>().DOPlayBackwards();
                    }

                    // The touch hint only fades for the first two entries in the level list.
                    if (PUZZLE == 0 || PUZZLE == 1)
                    {
                        if (TutTouch.gameObject.activeSelf)
                        {
                            TutTouch.GetComponent<DOTweenAnimation>().DOPlayBackwards();
                        }
                    }
                }

                GameUI.GetComponent<DOTweenAnimation>().DOPlayBackwards();

                // preview stays true in floating puzzles so the preview line keeps redrawing while
                // the background shrinks; non-floating puzzles recompute the offset from the
                // current points so the collapse aims at the same start point.
                if (floating)
                {
                    PreviewBG.DOScale(0, elastoTime).SetEase(Ease.InBack);
                    preview = true;
                    centroidOffset = Vector3.zero;
                }
                else
                {
                    preview = false;
                    centroidOffset = FindCentroid(linePoints);
                }

                for (int i = 0; i < nodeObj.Count; i++)
                {
                    // Nodes keep their own depth and move to the start point in the puzzle's local
                    // space; they fade out after elastoTime, so they shrink in first and vanish
                    // afterwards.
                    nodeObj[i].transform.DOLocalMove(new Vector3(puzzleInit.x, puzzleInit.y, nodeObj[i].transform.localPosition.z) - transform.localPosition - centroidOffset, elastoTime, false).SetEase(Ease.InBack);
                    nodeObj[i].GetComponentsInChildren<SpriteRenderer>()[0].DOFade(0f, elastoTime).SetDelay(elastoTime).SetEase(Ease.InQuad);
                    nodeObj[i].GetComponentsInChildren<SpriteRenderer>()[1].DOFade(0f, elastoTime).SetDelay(elastoTime).SetEase(Ease.InQuad);
                    nodeObj[i].GetComponentsInChildren<SpriteRenderer>()[2].DOFade(0f, elastoTime).SetDelay(elastoTime).SetEase(Ease.InQuad);
                }

                for (int i = 0; i < linePoints.Count; i++)
                {
                    int j = i;
                    DOTween.To(() => linePoints[j], x => linePoints[j] = x, puzzleInit - transform.localPosition - centroidOffset, elastoTime).SetEase(Ease.InBack);
                }

                if (Obstacles)
                {
                    SpriteRenderer[] so = Obstacles.GetComponentsInChildren<SpriteRenderer>();
                    for (int i = 0; i < so.Length; i++)
                    {
                        so[i].DOFade(0f, elastoTime);
                    }
                }

                // The marching preview animates back to the (1, 0) tiling it started from on
                // entry.
                if (march)
                {
                    previewLine.rectTransform.GetComponent<Renderer>().material.DOTiling(new Vector2(1f, 0f), elastoTime);
                }

                // allow keeps puzzleLine redrawing while the collapse tweens run, and play=false
                // blocks input until DeleteStuff.
                DOVirtual.DelayedCall(elastoTime * 2, () => DeleteStuff(next));
                allow = true;
                play = false;
            }
            else
            {
                MainUI.SetActive(true);
                GM.colorSequence.Play();
            }
        }
    }

    /// <summary>
    /// Animates nodes and line back to the level's stored start positions and the transform to its
    /// post-setup position; EnableStuff then restores input and clears the move count. It only runs
    /// during play with no held node and no win.
    /// </summary>
    public void ResetPuzzle()
    {
        if (play && fingerId == -1 && !success && nodeObj != null)
        {

            transform.DOLocalMove(puzzleReset, elastoTime, false).SetEase(Ease.OutQuart).OnComplete(EnableStuff);
            for (int i = 0; i < nodeObj.Count; i++)
            {

                // Same depth rule as in setup, so the stacking order from play is reset.
                float z = (i + 1) * .01f;

                if (nodes[i].NodeType == LevelsJSON.NodeTypes.Anchor)
                {
                    z = 0f;
                }

                nodeObj[i].transform.DOLocalMove(new Vector3(nodes[i].Node.x, nodes[i].Node.y, -z), elastoTime, false).SetEase(Ease.OutQuart);
            }

            for (int i = 0; i < linePoints.Count; i++)
            {
                int j = i;
                // For closed puzzles the last entry is the copy of point 0, and nodes has no entry
                // at that index, so it is sent to node 0's start position.
                if (i == linePoints.Count - 1 && closed)
                {
                    DOTween.To(() => linePoints[j], x => linePoints[j] = x, new Vector3(nodes[0].Node.x, nodes[0].Node.y, 0), elastoTime).SetEase(Ease.OutQuart);
                }
                else
                {
                    DOTween.To(() => linePoints[j], x => linePoints[j] = x, new Vector3(nodes[j].Node.x, nodes[j].Node.y, 0), elastoTime).SetEase(Ease.OutQuart);
                }
            }

            // Goal puzzles forget reached goals and repaint every rectangle in the target colour.
            if (!floating)
            {
                previewLine.SetColor(TargetAreaColor);
                solvedGoals = new bool[goals.Length];
            }

            // play=false blocks input until EnableStuff runs when the transform tween completes.
            allow = true;
            play = false;
            preview = false;
        }
    }

    /// <summary>
    /// Completes ResetPuzzle: stops redrawing, re-enables input and shows a zero move count.
    /// </summary>
    void EnableStuff()
    {

        allow = false;
        play = true;
        preview = false;

        move = 0;
        MoveCounter.text = string.Format(LeanLocalization.GetTranslationText("Moves"), 0);

    }

    /// <summary>
    /// Tears down everything SetupPuzzle built: lines, obstacles, bolts and nodes. It then shows
    /// the end screen when next is set, or the main menu otherwise.
    /// </summary>
    void DeleteStuff(bool next = false)
    {

        allow = false;
        play = false;
        preview = false;
        march = false;

        PreviewBG.gameObject.SetActive(false);

        if (GM.useShadows && ShadowCam.activeSelf)
        {
            ShadowCam.SetActive(false);
        }

        ScreenColliders.SetActive(false);

        // Passing the fields by ref lets the line library destroy the lines and clear the fields
        // in one step.
        VectorLine.Destroy(ref puzzleLine);
        VectorLine.Destroy(ref selectionLine);
        VectorLine.Destroy(ref previewLine);

        if (Obstacles)
        {
            Destroy(Obstacles);
            Obstacles = null;
        }

        // Bolt objects are only referenced from the actuator's NodeData, so they are destroyed
        // here before their node.
        for (int i = 0; i < nodeObj.Count; i++)
        {
            var nobj = nodeObj[i].GetComponent<NodeData>();
            for (int j = 0; j < nobj.bolts.Count; j++)
            {
                Destroy(nobj.bolts[j].gameObject);
            }
            Destroy(nodeObj[i].gameObject);
        }

        // Resets the transform so the next setup starts from the origin, since floating puzzles
        // moved it.
        transform.localPosition = Vector3.zero;

        Resources.UnloadUnusedAssets();

        if (next)
        {
            // A nextPuzzle of -1 disables the next button on the end screen.
            if (LevelsJSON.nextPuzzle == -1)
            {
                NextButton.interactable = false;
            }
            else
            {
                NextButton.interactable = true;
            }

            EndUI.SetActive(true);
        } else
        {
            MainUI.SetActive(true);
            GM.colorSequence.Play();
        }
    }

    /// <summary>
    /// Loads LevelsJSON.nextPuzzle after half a second, or replays the current level when
    /// nextPuzzle is -1; buttonClick ignores further presses until setup.
    /// </summary>
    public void NextPuzzle()
    {
        if (!buttonClick)
        {
            buttonClick = true;
            if (LevelsJSON.nextPuzzle != -1)
            {
                DOVirtual.DelayedCall(0.5f, () => SetupPuzzle(LevelsJSON.nextPuzzle));
            }
            else
            {
                DOVirtual.DelayedCall(0.5f, () => SetupPuzzle(PUZZLE));
            }
        }
    }

    /// <summary>
    /// Replays the current level after half a second, with the same double-press guard.
    /// </summary>
    public void ThisPuzzle()
    {
        if (!buttonClick)
        {
            buttonClick = true;
            DOVirtual.DelayedCall(0.5f, () => SetupPuzzle(PUZZLE));
        }
    }

    void PlaySwoop()
    {
        if (SfxSwop.enabled)
        {
            SfxSwop.Play();
        }
    }

    void PlaySwoosh()
    {
        if (SfxPlay.enabled)
        {
            SfxPlay.Play();
        }
    }

    /// <summary>
    /// Lines are rebuilt only while their flags are set, so the work is done only while tweens
    /// change the points.
    /// </summary>
    void LateUpdate()
    {
        if (allow)
        {
            puzzleLine.Draw3D();
        }

        if (preview)
        {
            previewLine.Draw3D();

        }

        if (march)
        {
            // The offset cycles from 0 to 1 over 4 seconds, which scrolls the dashed preview
            // pattern.
            previewLine.textureOffset = Time.time * 0.25f % 1f;
        }

    }

    /// <summary>
    /// Starts a selection when a finger lands on a node during play and no other selection is
    /// active. It computes where the node would flip to, lays out selection segments for the node
    /// and for every node an actuator would move, and sets canMove from obstacle linecasts.
    /// </summary>
    void FingerDown(LeanFinger finger)
    {
        if (!finger.StartedOverGui)
        {
            // The touch is projected at distance 1 from the camera and tested against node
            // colliders only.
            Collider2D col = Physics2D.OverlapPoint(finger.GetWorldPosition(1), puzzleLayer);

            if (play && fingerId == -1 && col != null && selectedMarker == null)
            {
                selectedData = col.GetComponent<NodeData>();

                // Tutorial hints fade on the first relevant touch; on realID 1 this only happens
                // when node 1 is pressed.
                if (realID == 1)
                {
                    if (selectedData.id == 1)
                    {
                        if (TutTouch.gameObject.activeSelf)
                        {
                            TutTouch.GetComponent<DOTweenAnimation>().DOPlayBackwards();
                        }
                    }
                } else if (realID == 2)
                {
                    if (TutTouch.gameObject.activeSelf)
                    {
                        TutTouch.GetComponent<DOTweenAnimation>().DOPlayBackwards();
                    }
                } else if (realID == 28)
                {
                    if (TutText.activeSelf)
                    {
                        TutText.GetComponent<DOTweenAnimation>().DOPlayBackwards();
                    }
                }

                // Anchors cannot be selected; pressing one only plays the anchor sound.
                if (selectedData && selectedData.NodeType != LevelsJSON.NodeTypes.Anchor)
                {

                    fingerId = finger.Index;

                    closestIndex = selectedData.id;

                    selectedMarker = col.name;

                    selectedImage = col.GetComponent<SpriteRenderer>();

                    if (nodeScale != null && nodeScale.IsPlaying())
                    {
                        nodeScale.Kill(true);
                    }

                    nodeScale = selectedImage.transform.DOScale(scaleUp, 0.1f);

                    originalPos = selectedImage.transform.localPosition;

                    // The pressed node is lifted to just in front of every node's depth so it
                    // draws on top while held.
                    selectedImage.transform.localPosition = new Vector3(selectedImage.transform.localPosition.x, selectedImage.transform.localPosition.y, -(nodeObj.Count + 1) * .01f);

                    // Unused slots stay at zero. The duplicate pass at the end of this method
                    // finds matching zero segments in those slots and clears them too.
                    for (int i = 0; i < selectionLine.points3.Count; i++)
                    {
                        selectionLine.points3[i] = Vector3.zero;
                    }

                    if (closed)
                    {
                        // At the seam of a closed path, the neighbours of point 0 are point 1 and
                        // point Count - 2, since Count - 1 is the copy of point 0.
                        if (closestIndex == 0 || closestIndex == linePoints.Count - 1)
                        {
                            targetPoint = Vector3.Lerp(linePoints[1], linePoints[linePoints.Count - 2], 0.5f);
                            // The node is mirrored through the midpoint of its neighbours, so the
                            // target is prev + next - node. For example, with neighbours (0,0) and
                            // (2,0) and the node at (1,1), the midpoint is (1,0) and the target is
                            // (1,-1). The target is then snapped to the grid.
                            targetPoint = targetPoint + (targetPoint - linePoints[closestIndex]);
                            targetPoint /= gridSize;
                            targetPoint = new Vector3(Mathf.Round(targetPoint.x), Mathf.Round(targetPoint.y), Mathf.Round(targetPoint.z));
                            targetPoint *= gridSize;

                            // When the two neighbours nearly coincide, the layout keeps a
                            // near-zero segment between them plus one segment from the target,
                            // instead of two identical segments to the target.
                            if (Vector3.Distance(linePoints[1], linePoints[linePoints.Count - 2]) > 0.01f)
                            {
                                // Selection points are the line points plus the transform
                                // position, since the selection line is drawn through
                                // ScreenColliders and not through this transform.
                                selectionLine.points3[0] = linePoints[1] + transform.localPosition;
                                selectionLine.points3[1] = targetPoint + transform.localPosition;
                                selectionLine.points3[2] = linePoints[linePoints.Count - 2] + transform.localPosition;
                                selectionLine.points3[3] = targetPoint + transform.localPosition;
                            }
                            else
                            {
                                selectionLine.points3[0] = linePoints[1] + transform.localPosition;
                                selectionLine.points3[1] = linePoints[linePoints.Count - 2] + transform.localPosition;
                                selectionLine.points3[2] = targetPoint + transform.localPosition;
                                selectionLine.points3[3] = linePoints[linePoints.Count - 2] + transform.localPosition;
                            }
                        }
                        else
                        {
                            ClosedLogic();
                        }
                    }
                    else
                    {
                        ClosedLogic();
                    }

                    if (floating)
                    {
                        // For floating puzzles, baseTarget is where the transform must go so the
                        // shape with the node at its target is centred again.
                        baseTarget = FindCentroid(linePoints, closestIndex, targetPoint, closed);
                    }

                    canMove = true;

                    // Each selection segment is moved to where it will be after re-centring and
                    // tested against the obstacle layer; any hit makes the move illegal. In
                    // non-floating puzzles baseTarget stays zero, so the offset just removes the
                    // transform position.
                    if (Physics2D.Linecast(selectionLine.points3[1] + (baseTarget - transform.localPosition), selectionLine.points3[0] + (baseTarget - transform.localPosition), obstacles).collider != null)
                    {
                        canMove = false;
                    }

                    if (Physics2D.Linecast(selectionLine.points3[2] + (baseTarget - transform.localPosition), selectionLine.points3[3] + (baseTarget - transform.localPosition), obstacles).collider != null)
                    {
                        canMove = false;
                    }


                    myactuate.Clear();

                    // An actuator's followers are simulated on a copy of the points: each step
                    // places the previous target, then computes the next bolt end's flip from the
                    // updated copy, in the same order Actuator will later apply them.
                    if (selectedData.NodeType == LevelsJSON.NodeTypes.Actuator)
                    {
                        List<Vector3> tempList = new List<Vector3>(linePoints);
                        Vector3 tempTarget = targetPoint;
                        int c_index = closestIndex;
                        Vector3 tempBaseTarget = Vector3.zero;
                        for (int i = 0; i < selectedData.bolts.Count; i++)
                        {
                            myactuate.Add(selectedData.bolts[i].EndObject);

                            if (closed)
                            {
                                if (c_index == 0 || c_index == tempList.Count - 1)
                                {
                                    tempList[0] = tempTarget;
                                    tempList[tempList.Count - 1] = tempTarget;
                                }
                                else
                                {
                                    tempList[c_index] = tempTarget;
                                }
                            }
                            else
                            {
                                tempList[c_index] = tempTarget;
                            }

                            // Slot 0 of the selection line belongs to the pressed node, so bolt i
                            // writes points (i+1)×4 to (i+1)×4+3.
                            int jj = (i + 1) * 4;

                            c_index = selectedData.bolts[i].EndObject.GetComponent<NodeData>().id;


                            if (closed)
                            {
                                // Seam case for the follower: both copies of point 0 take the new
                                // target so later steps see a consistent loop.
                                if (c_index == 0 || c_index == tempList.Count - 1)
                                {

                                    tempTarget = Vector3.Lerp(tempList[1], tempList[tempList.Count - 2], 0.5f);
                                    tempTarget += tempTarget - tempList[c_index];
                                    tempTarget /= gridSize;
                                    tempTarget = new Vector3(Mathf.Round(tempTarget.x), Mathf.Round(tempTarget.y), Mathf.Round(tempTarget.z));
                                    tempTarget *= gridSize;

                                    tempList[0] = tempTarget;
                                    tempList[tempList.Count - 1] = tempTarget;

                                    if (Vector3.Distance(tempList[1], tempList[tempList.Count - 2]) > 0.01f)
                                    {
                                        selectionLine.points3[jj] = tempList[1] + transform.localPosition;
                                        selectionLine.points3[jj + 1] = tempTarget + transform.localPosition;
                                        selectionLine.points3[jj + 2] = tempList[tempList.Count - 2] + transform.localPosition;
                                        selectionLine.points3[jj + 3] = tempTarget + transform.localPosition;
                                    }
                                    else
                                    {
                                        selectionLine.points3[jj] = tempList[1] + transform.localPosition;
                                        selectionLine.points3[jj + 1] = tempList[tempList.Count - 2] + transform.localPosition;
                                        selectionLine.points3[jj + 2] = tempTarget + transform.localPosition;
                                        selectionLine.points3[jj + 3] = tempList[tempList.Count - 2] + transform.localPosition;
                                    }
                                }
                                else
                                {
                                    _ClosedLogic(jj, tempList, tempTarget, c_index);
                                }
                            }
                            else
                            {
                                _ClosedLogic(jj, tempList, tempTarget, c_index);
                            }

                            // Computes the follower's flip inside the copied points and writes its
                            // segments into the current slot, using the enclosing loop's
                            // variables.
                            void _ClosedLogic(int jx, List<Vector3> TL, Vector3 TT, int CI)
                            {
                                // An end of an open path is mirrored through its single neighbour.
                                // For example, a node at (0,0) next to (1,0) flips to (2,0), and
                                // only one segment is drawn.
                                if (CI == 0)
                                {
                                    tempTarget = tempList[CI + 1];
                                    tempTarget += tempTarget - tempList[CI];
                                    tempTarget /= gridSize;
                                    tempTarget = new Vector3(Mathf.Round(tempTarget.x), Mathf.Round(tempTarget.y), Mathf.Round(tempTarget.z));
                                    tempTarget *= gridSize;

                                    tempList[CI] = tempTarget;

                                    selectionLine.points3[jj] = tempList[CI + 1] + transform.localPosition;
                                    selectionLine.points3[jj + 1] = tempTarget + transform.localPosition;
                                }
                                else if (CI == tempList.Count - 1)
                                {
                                    tempTarget = tempList[CI - 1];
                                    tempTarget += tempTarget - tempList[CI];
                                    tempTarget /= gridSize;
                                    tempTarget = new Vector3(Mathf.Round(tempTarget.x), Mathf.Round(tempTarget.y), Mathf.Round(tempTarget.z));
                                    tempTarget *= gridSize;

                                    tempList[CI] = tempTarget;

                                    selectionLine.points3[jj] = tempList[CI - 1] + transform.localPosition;
                                    selectionLine.points3[jj + 1] = tempTarget + transform.localPosition;
                                }
                                else
                                {
                                    tempTarget = Vector3.Lerp(tempList[CI - 1], tempList[CI + 1], 0.5f);
                                    tempTarget += tempTarget - tempList[CI];
                                    tempTarget /= gridSize;
                                    tempTarget = new Vector3(Mathf.Round(tempTarget.x), Mathf.Round(tempTarget.y), Mathf.Round(tempTarget.z));
                                    tempTarget *= gridSize;

                                    tempList[CI] = tempTarget;

                                    // When the neighbours nearly coincide, only one segment is
                                    // written, so the slot's last two points keep their earlier
                                    // values.
                                    if (Vector3.Distance(tempList[CI - 1], tempList[CI + 1]) > 0.01f)
                                    {
                                        selectionLine.points3[jj] = tempList[CI - 1] + transform.localPosition;
                                        selectionLine.points3[jj + 1] = tempTarget + transform.localPosition;
                                        selectionLine.points3[jj + 2] = tempList[CI + 1] + transform.localPosition;
                                        selectionLine.points3[jj + 3] = tempTarget + transform.localPosition;
                                    }
                                    else
                                    {
                                        selectionLine.points3[jj] = tempList[CI - 1] + transform.localPosition;
                                        selectionLine.points3[jj + 1] = tempTarget + transform.localPosition;
                                    }
                                }
                            }

                            // tempBaseTarget is only computed for floating puzzles and stays zero
                            // otherwise, matching how baseTarget is used above.
                            if (floating)
                            {
                                tempBaseTarget = FindCentroid(tempList, c_index, tempTarget, closed);
                            }

                            if (Physics2D.Linecast(selectionLine.points3[jj + 1] + (tempBaseTarget - transform.localPosition), selectionLine.points3[jj] + (tempBaseTarget - transform.localPosition), obstacles).collider != null)
                            {
                                canMove = false;
                            }

                            if (Physics2D.Linecast(selectionLine.points3[jj + 2] + (tempBaseTarget - transform.localPosition), selectionLine.points3[jj + 3] + (tempBaseTarget - transform.localPosition), obstacles).collider != null)
                            {
                                canMove = false;
                            }
                        }
                    }

                    // Selection colour and the click sound mean the move is allowed; red with the
                    // error sound and haptic means FingerUp will refuse it.
                    if (canMove)
                    {
                        selectionLine.SetColor(SelectColor);
                        if (SfxClick.enabled)
                        {
                            SfxClick.Play();
                        }
                    }
                    else
                    {
                        selectionLine.SetColor(Color.red);
                        if (SfxError.enabled)
                        {
                            SfxError.Play();
                        }
                        if (GameManager.haptic)
                        {
                            TapticManager.Notification(NotificationFeedback.Error);
                        }
                    }

                    // Segments are compared pairwise, two points at a time. When segment i/2
                    // equals a later one, the earlier copy is cleared so overlapping segments
                    // aren't drawn on top of each other.
                    for (int i = 0; i < selectionLine.points3.Count; i += 2)
                    {
                        for (int j = i + 2; j < selectionLine.points3.Count; j += 2)
                        {
                            if ((selectionLine.points3[i] == selectionLine.points3[j] && selectionLine.points3[i + 1] == selectionLine.points3[j + 1]))
                            {
                                selectionLine.SetColor(Color.clear, i / 2);
                                break;
                            }
                        }
                    }


                }
                else
                {
                    if (SfxAnchor.enabled)
                    {
                        SfxAnchor.Play();
                    }
                }
            }
        }

        // Computes targetPoint for the pressed node from the live linePoints and writes slot 0 of
        // the selection line; the node's position in the path decides between the end and middle
        // flips.
        void ClosedLogic()
        {
            // For an end node, the target is the neighbour plus the step from the node to that
            // neighbour.
            if (closestIndex == 0)
            {
                targetPoint = linePoints[closestIndex + 1];
                targetPoint = targetPoint + (targetPoint - linePoints[closestIndex]);
                targetPoint /= gridSize;
                targetPoint = new Vector3(Mathf.Round(targetPoint.x), Mathf.Round(targetPoint.y), Mathf.Round(targetPoint.z));
                targetPoint *= gridSize;

                selectionLine.points3[0] = linePoints[closestIndex + 1] + transform.localPosition;
                selectionLine.points3[1] = targetPoint + transform.localPosition;
            }
            else if (closestIndex == linePoints.Count - 1)
            {
                targetPoint = linePoints[closestIndex - 1];
                targetPoint = targetPoint + (targetPoint - linePoints[closestIndex]);
                targetPoint /= gridSize;
                targetPoint = new Vector3(Mathf.Round(targetPoint.x), Mathf.Round(targetPoint.y), Mathf.Round(targetPoint.z));
                targetPoint *= gridSize;

                selectionLine.points3[0] = linePoints[closestIndex - 1] + transform.localPosition;
                selectionLine.points3[1] = targetPoint + transform.localPosition;
            }
            else
            {
                targetPoint = Vector3.Lerp(linePoints[closestIndex - 1], linePoints[closestIndex + 1], 0.5f);
                targetPoint = targetPoint + (targetPoint - linePoints[closestIndex]);
                targetPoint /= gridSize;
                targetPoint = new Vector3(Mathf.Round(targetPoint.x), Mathf.Round(targetPoint.y), Mathf.Round(targetPoint.z));
                targetPoint *= gridSize;

                // When the two neighbours nearly coincide, only the first two points are written
                // and points 2 and 3 remain at zero from the clearing pass.
                if (Vector3.Distance(linePoints[closestIndex - 1], linePoints[closestIndex + 1]) > 0.01f)
                {
                    selectionLine.points3[0] = linePoints[closestIndex - 1] + transform.localPosition;
                    selectionLine.points3[1] = targetPoint + transform.localPosition;
                    selectionLine.points3[2] = linePoints[closestIndex + 1] + transform.localPosition;
                    selectionLine.points3[3] = targetPoint + transform.localPosition;
                }
                else
                {
                    selectionLine.points3[0] = linePoints[closestIndex - 1] + transform.localPosition;
                    selectionLine.points3[1] = targetPoint + transform.localPosition;
                }
            }
        }
    }

    /// <summary>
    /// Each frame while a node is held, keeps the proposal visible only while the finger stays on
    /// that node. In dash mode position alone decides; otherwise press pressure above a quarter of
    /// the maximum shows the selection line.
    /// </summary>
    void FingerSet(LeanFinger finger)
    {
        if (play && fingerId != -1)
        {
            Collider2D col = Physics2D.OverlapPoint(finger.GetWorldPosition(1), puzzleLayer);
            if (GameManager.dash)
            {
                // Staying on the pressed node turns the selection line on once, enlarges the node,
                // and lets the actuator's bolts animate on their own.
                if (finger.Index == fingerId && col && selectedMarker == col.name)
                {
                    if (!selectionLine.active)
                    {
                        selectionLine.active = true;
                        selectionLine.Draw3D();
                        if (GameManager.haptic)
                        {
                            TapticManager.Selection();
                        }
                        if (nodeScale.IsPlaying())
                        {
                            nodeScale.Kill(true);
                        }
                        nodeScale = selectedImage.transform.DOScale(scaleUp, 0.1f);
                        if (SfxSwoosh.enabled && !SfxClick.isPlaying && !SfxError.isPlaying)
                        {
                            SfxSwoosh.Play();
                        }
                        if (selectedData.NodeType == LevelsJSON.NodeTypes.Actuator)
                        {
                            if (SfxActuator.enabled && !SfxActuator.isPlaying && selectedData.bolts.Count > 0)
                            {
                                SfxActuator.Play();
                            }
                            for (int i = 0; i < selectedData.bolts.Count; i++)
                            {
                                selectedData.bolts[i].ManualMode = false;
                            }
                        }

                    }
                    // A negative, time-based offset makes the selection texture march along the
                    // segments.
                    selectionLine.textureOffset = -Time.time % 1f;
                }
                else if (finger.Index == fingerId)
                {
                    // Sliding off the node hides the proposal and shrinks the node back, but the
                    // selection stays held; lifting the finger elsewhere cancels it in FingerUp.
                    if (col == null || selectedMarker != col.name)
                    {
                        if (selectionLine.active)
                        {
                            selectionLine.active = false;
                            if (nodeScale.IsPlaying())
                            {
                                nodeScale.Kill(true);
                            }
                            nodeScale = selectedImage.transform.DOScale(Vector3.one, 0.1f);
                            if (SfxSwoosh.enabled)
                            {
                                SfxSwoosh.Play();
                            }
                            if (SfxActuator.enabled && SfxActuator.isPlaying)
                            {
                                SfxActuator.Stop();
                            }
                            for (int i = 0; i < selectedData.bolts.Count; i++)
                            {
                                selectedData.bolts[i].ManualMode = true;
                            }
                        }
                    }
                }
            }
            else
            {
                if (finger.Index == fingerId && col && selectedMarker == col.name)
                {
                    if (!selectionLine.active)
                    {
                        // fingerId is used as the index into Unity's touch list to read pressure;
                        // crossing a quarter of the maximum toggles the line in either direction.
                        if (Input.GetTouch(fingerId).pressure > Input.GetTouch(fingerId).maximumPossiblePressure * 0.25f)
                        {
                            selectionLine.active = true;
                            selectionLine.Draw3D();
                            if (GameManager.haptic)
                            {
                                TapticManager.Selection();
                            }
                            if (SfxPop.enabled && !SfxPop.isPlaying && !SfxClick.isPlaying)
                            {
                                SfxPop.Play();
                            }
                        }
                    }
                    else
                    {
                        if (Input.GetTouch(fingerId).pressure < Input.GetTouch(fingerId).maximumPossiblePressure * 0.25f)
                        {
                            selectionLine.active = false;
                        }
                    }

                    if (selectionLine.active)
                    {
                        selectionLine.textureOffset = -Time.time % 1f;
                    }

                    // zoomed tracks the enlargement separately from the line, so a light touch
                    // still enlarges the node without showing the proposal.
                    if (!zoomed)
                    {
                        zoomed = true;
                        if (nodeScale.IsPlaying())
                        {
                            nodeScale.Kill(true);
                        }
                        nodeScale = selectedImage.transform.DOScale(scaleUp, 0.1f);
                        if (SfxSwoosh.enabled && !selectionLine.active && !SfxClick.isPlaying && !SfxError.isPlaying)
                        {
                            SfxSwoosh.Play();
                        }
                    }
                    if (selectedData.NodeType == LevelsJSON.NodeTypes.Actuator)
                    {
                        if (SfxActuator.enabled && !SfxActuator.isPlaying && selectedData.bolts.Count > 0)
                        {
                            SfxActuator.Play();
                        }
                        for (int i = 0; i < selectedData.bolts.Count; i++)
                        {
                            selectedData.bolts[i].ManualMode = false;
                        }
                    }

                }
                else if (finger.Index == fingerId)
                {
                    if (col == null || selectedMarker != col.name)
                    {
                        if (selectionLine.active)
                        {
                            selectionLine.active = false;
                        }
                        if (zoomed)
                        {
                            zoomed = false;
                            if (nodeScale.IsPlaying())
                            {
                                nodeScale.Kill(true);
                            }
                            nodeScale = selectedImage.transform.DOScale(Vector3.one, 0.1f);
                            if (SfxSwoosh.enabled)
                            {
                                SfxSwoosh.Play();
                            }
                        }
                        if (SfxActuator.enabled && SfxActuator.isPlaying)
                        {
                            SfxActuator.Stop();
                        }
                        for (int i = 0; i < selectedData.bolts.Count; i++)
                        {
                            selectedData.bolts[i].ManualMode = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ends a selection. If the finger lifts on the same node and canMove is set, the move is
    /// counted, the node and its line point tween to the target and the actuator chain is queued;
    /// otherwise the node is put back. The selection state is cleared in every case.
    /// </summary>
    void FingerUp(LeanFinger finger)
    {
        if (play && finger.Index == fingerId)
        {
            Collider2D col = Physics2D.OverlapPoint(finger.GetWorldPosition(1), puzzleLayer);
            if (col && selectedMarker == col.name)
            {
                if (selectedData.NodeType == LevelsJSON.NodeTypes.Actuator)
                {
                    if (SfxActuator.enabled && SfxActuator.isPlaying)
                    {
                        SfxActuator.Stop();
                    }
                    for (int i = 0; i < selectedData.bolts.Count; i++)
                    {
                        selectedData.bolts[i].ManualMode = true;
                    }
                }
                if (SfxSwoosh.enabled && SfxSwoosh.isPlaying)
                {
                    SfxSwoosh.Stop();
                }
                if (SfxClack.enabled)
                {
                    SfxClack.Play();
                }

                if (canMove)
                {
                    move += 1;

                    // The moved node goes to the front and every node that was in front of it
                    // steps back 0.01. For example, with depths -0.01, -0.02 and -0.03, moving the
                    // -0.01 node shifts the others to -0.01 and -0.02 and puts it at -0.03.
                    // Anchors at depth 0 are never shifted.
                    for (int i = 0; i < nodeObj.Count; i++)
                    {
                        if (col.name != nodeObj[i].name)
                        {
                            if (originalPos.z > nodeObj[i].transform.localPosition.z)
                            {
                                nodeObj[i].transform.localPosition = new Vector3(nodeObj[i].transform.localPosition.x, nodeObj[i].transform.localPosition.y, nodeObj[i].transform.localPosition.z + .01f);
                            }
                        }
                        else
                        {
                            col.transform.localPosition = new Vector3(col.transform.localPosition.x, col.transform.localPosition.y, -nodeObj.Count * .01f);
                        }
                    }

                    if (nodeScale.IsPlaying())
                    {
                        nodeScale.Kill(true);
                    }

                    selectedImage.transform.localScale = Vector3.one;

                    // Input is blocked and puzzleLine redraws while the move animates; EndMove
                    // reverses both.
                    allow = true;
                    play = false;

                    if (closed)
                    {
                        // At the seam of a closed path, both the first point and its closing copy
                        // tween to the target so the loop stays joined.
                        if (closestIndex == 0 || closestIndex == linePoints.Count - 1)
                        {
                            col.transform.DOLocalMove(new Vector3(targetPoint.x, targetPoint.y, -nodeObj.Count * .01f), elastoTime, false).SetEase(easeType).OnPlay(PlaySwoop);
                            DOTween.To(() => linePoints[0], x => linePoints[0] = x, targetPoint, elastoTime).SetEase(easeType);
                            DOTween.To(() => linePoints[linePoints.Count - 1], x => linePoints[linePoints.Count - 1] = x, targetPoint, elastoTime).SetEase(easeType);
                        }
                        else
                        {
                            ClosedFinger(col, targetPoint);
                        }
                    }
                    else
                    {
                        ClosedFinger(col, targetPoint);
                    }

                    // Floating puzzles slide the whole transform to re-centre at the same time as
                    // the node moves.
                    if (floating)
                    {
                        transform.DOLocalMove(baseTarget, elastoTime, false).SetEase(easeType);
                    }

                    // The followers wait until this move has finished, with 0.1 s extra, because
                    // their flips are computed from the updated linePoints.
                    DOVirtual.DelayedCall(elastoTime + 0.1f, () => Actuator(0));
                }
                else
                {
                    // A refused move only shrinks the node and restores its depth; no move is
                    // counted.
                    if (nodeScale.IsPlaying())
                    {
                        nodeScale.Kill(true);
                    }
                    nodeScale = selectedImage.transform.DOScale(Vector3.one, 0.1f);
                    selectedImage.transform.localPosition = originalPos;
                }

                if (selectionLine.active)
                {
                    selectionLine.active = false;
                }
            }
            else
            {
                // Lifting elsewhere only restores depth, since FingerSet already shrank the node
                // when the finger slid off.
                selectedImage.transform.localPosition = originalPos;
            }

            fingerId = -1;
            selectedMarker = null;
            selectedData = null;
        }

        // Tweens the node object and its single line point to the target.
        void ClosedFinger(Collider2D c, Vector3 t)
        {
            c.transform.DOLocalMove(new Vector3(t.x, t.y, -nodeObj.Count * .01f), elastoTime, false).SetEase(easeType).OnPlay(PlaySwoop);
            DOTween.To(() => linePoints[closestIndex], x => linePoints[closestIndex] = x, t, elastoTime).SetEase(easeType);
        }
    }

    /// <summary>
    /// Runs after the last animation of a move: it turns input back on, stops redrawing and
    /// evaluates the result.
    /// </summary>
    void EndMove()
    {
        allow = false;
        play = true;
        CheckSolved();
    }

    /// <summary>
    /// Decides whether the current placement solves the level and updates the move counter. Shape
    /// and floating levels match line points to solution positions, allowing either Solution or the
    /// optional Solution2; goal levels check that every point lies inside each goal rectangle. A
    /// win scores the level and schedules cleanup.
    /// </summary>
    void CheckSolved()
    {
        solved = 0;
        solved2 = 0;
        solvedrev = 0;
        solvedrev2 = 0;

        success = false;
        int straightness = 0, reverses = 0;

        if (floating || shapeMatch)
        {
            // For floating puzzles, the offset is minus the bounding-box centre, so positions are
            // compared in a frame centred on the shape and not where it sits on screen.
            if (floating)
            {
                solutionOffset = FindCentroid(linePoints) - puzzleInit;
            }
            else
            {
                solutionOffset = Vector2.zero;
            }

            // Fresh arrays each time, so matching starts from scratch after every move.
            usedx = new bool[nodes.Length];
            usedi = new bool[nodes.Length];
            usedx2 = new bool[nodes.Length];
            usedi2 = new bool[nodes.Length];

            // Open paths must have their ends on the solution's ends, in either direction;
            // interior points are then matched in any order.
            if (!closed)
            {
                usedxrev = new bool[nodes.Length];
                usedirev = new bool[nodes.Length];
                usedxrev2 = new bool[nodes.Length];
                usedirev2 = new bool[nodes.Length];

                // Unity's Vector2 equality only tolerates a tiny difference, so points must land
                // on the same grid values as the solution. Matching ends count 2 toward both the
                // forward and mirrored totals.
                if (((Vector2)linePoints[0] + solutionOffset == nodes[0].Solution && (Vector2)linePoints[nodes.Length - 1] + solutionOffset == nodes[nodes.Length - 1].Solution) || ((Vector2)linePoints[0] + solutionOffset == nodes[nodes.Length - 1].Solution && (Vector2)linePoints[nodes.Length - 1] + solutionOffset == nodes[0].Solution))
                {
                    solved = 2;
                    usedx[0] = true;
                    usedx[nodes.Length - 1] = true;
                    usedi[0] = true;
                    usedi[nodes.Length - 1] = true;
                    solvedrev = 2;
                    usedxrev[0] = true;
                    usedxrev[nodes.Length - 1] = true;
                    usedirev[0] = true;
                    usedirev[nodes.Length - 1] = true;
                }
                // A Solution2 of zero means the node has no alternative solution, so those nodes
                // are skipped.
                if ((nodes[0].Solution2 != Vector2.zero && (Vector2)linePoints[0] + solutionOffset == nodes[0].Solution2 && (Vector2)linePoints[nodes.Length - 1] + solutionOffset == nodes[nodes.Length - 1].Solution2) || (nodes[nodes.Length - 1].Solution2 != Vector2.zero && (Vector2)linePoints[0] + solutionOffset == nodes[nodes.Length - 1].Solution2 && (Vector2)linePoints[nodes.Length - 1] + solutionOffset == nodes[0].Solution2))
                {
                    solved2 = 2;
                    usedx2[0] = true;
                    usedx2[nodes.Length - 1] = true;
                    usedi2[0] = true;
                    usedi2[nodes.Length - 1] = true;
                    solvedrev2 = 2;
                    usedxrev2[0] = true;
                    usedxrev2[nodes.Length - 1] = true;
                    usedirev2[0] = true;
                    usedirev2[nodes.Length - 1] = true;
                }

                // The current positions are written into the level data as solutions for every
                // node.
                if (WRITE_WALUES)
                {
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        for (int j = 0; j < nodes.Length; j++)
                        {
                            nodes[j].Solution = (Vector2)linePoints[j] + solutionOffset;
                        }
                    }
                }

                if (WRITE_BACKWARDS)
                {
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        for (int j = 0; j < nodes.Length; j++)
                        {
                            nodes[j].Node = (Vector2)linePoints[j] + solutionOffset;
                        }
                    }
                }


                // Interior solution slots and line points are paired greedily, one to one. A point
                // equal to the negated solution counts toward the mirrored total instead.
                for (int i = 1; i < nodes.Length - 1; i++)
                {
                    // straightness is reset for each solution slot, so it ends as the number of
                    // straight interior points seen on the last pass, which is the same count on
                    // every pass.
                    straightness = 0;
                    for (int j = 1; j < nodes.Length - 1; j++)
                    {
                        // Vector2.Angle gives 180 when a point lies on the straight line between
                        // its neighbours; for example, (0,0), (1,0), (2,0) gives 180 at the
                        // middle. Such points are not matched but counted in straightness.
                        if (Levels.puzzles.puzzle[PUZZLE].straightLines > 0)
                        {
                            float angle = Vector2.Angle(linePoints[(nodes.Length + j - 1) % nodes.Length] - linePoints[j], linePoints[(j + 1) % nodes.Length] - linePoints[j]);
                            if (angle != 180)
                            {
                                if ((Vector2)linePoints[j] + solutionOffset == nodes[i].Solution && !usedi[j] && !usedx[i])
                                {
                                    solved += 1;
                                    usedx[i] = true;
                                    usedi[j] = true;
                                }
                                else if ((Vector2)linePoints[j] + solutionOffset == nodes[i].Solution * -1 && !usedirev[j] && !usedxrev[i])
                                {
                                    solvedrev += 1;
                                    usedxrev[i] = true;
                                    usedirev[j] = true;
                                }
                            }
                            else
                            {
                                straightness++;
                            }
                        }
                        else
                        {
                            if ((Vector2)linePoints[j] + solutionOffset == nodes[i].Solution && !usedi[j] && !usedx[i])
                            {
                                solved += 1;
                                usedx[i] = true;
                                usedi[j] = true;
                            }
                            else if ((Vector2)linePoints[j] + solutionOffset == nodes[i].Solution * -1 && !usedirev[j] && !usedxrev[i])
                            {
                                solvedrev += 1;
                                usedxrev[i] = true;
                                usedirev[j] = true;
                            }
                        }
                    }
                }

                for (int i = 1; i < nodes.Length - 1; i++)
                {
                    reverses = 0;
                    for (int j = 1; j < nodes.Length - 1; j++)
                    {
                        if (Levels.puzzles.puzzle[PUZZLE].straightLines > 0)
                        {
                            float angle2 = Vector2.Angle(linePoints[(nodes.Length + j - 1) % nodes.Length] - linePoints[j], linePoints[(j + 1) % nodes.Length] - linePoints[j]);
                            if (angle2 != 180)
                            {
                                if (nodes[i].Solution2 != Vector2.zero && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2 && !usedi2[j] && !usedx2[i])
                                {
                                    solved2 += 1;
                                    usedx2[i] = true;
                                    usedi2[j] = true;
                                }
                                else if (nodes[i].Solution2 != Vector2.zero && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2 * -1 && !usedirev2[j] && !usedxrev2[i])
                                {
                                    solvedrev2 += 1;
                                    usedxrev2[i] = true;
                                    usedirev2[j] = true;
                                }
                            }
                            else
                            {
                                reverses++;
                            }
                        }
                        else
                        {
                            if (nodes[i].Solution2 != Vector2.zero && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2 && !usedi2[j] && !usedx2[i])
                            {
                                solved2 += 1;
                                usedx2[i] = true;
                                usedi2[j] = true;
                            }
                            else if (nodes[i].Solution2 != Vector2.zero && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2 * -1 && !usedirev2[j] && !usedxrev2[i])
                            {
                                solvedrev2 += 1;
                                usedxrev2[i] = true;
                                usedirev2[j] = true;
                            }
                        }
                    }
                }

                // A win needs every node accounted for by matches plus straight points, and
                // exactly as many straight points as the level requires.
                if (solved + straightness == nodes.Length || solvedrev + straightness == nodes.Length)
                {
                    if (straightness == Levels.puzzles.puzzle[PUZZLE].straightLines)
                    {
                        success = true;
                    }
                }
                // The alternative solution is only tried when the main one failed.
                if (!success)
                {
                    if (solved2 + reverses == nodes.Length || solvedrev2 + reverses == nodes.Length)
                    {
                        if (reverses == Levels.puzzles.puzzle[PUZZLE].straightLines)
                        {
                            success = true;
                        }
                    }
                }
            }
            else
            {
                // Closed paths match all n nodes against the first n points (the closing copy is
                // left out), in any order and without mirroring.
                for (int i = 0; i < nodes.Length; i++)
                {
                    straightness = 0;
                    for (int j = 0; j < nodes.Length; j++)
                    {
                        // The write-back runs only on the first outer pass, storing each point
                        // once.
                        if (WRITE_WALUES && i == 0)
                        {
                            nodes[j].Solution = (Vector2)linePoints[j] + solutionOffset;

                        }

                        if (WRITE_BACKWARDS && i == 0)
                        {
                            nodes[j].Node = (Vector2)linePoints[j] + solutionOffset;
                        }

                        if (Levels.puzzles.puzzle[PUZZLE].straightLines > 0)
                        {
                            // Neighbour indices wrap with modulo, so point 0's neighbours are n-1
                            // and 1, as on the loop.
                            float angle = Vector2.Angle(linePoints[(nodes.Length + j - 1) % nodes.Length] - linePoints[j], linePoints[(j + 1) % nodes.Length] - linePoints[j]);
                            if (angle != 180)
                            {
                                if (!usedx[i] && !usedi[j] && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution)
                                {
                                    solved += 1;
                                    usedx[i] = true;
                                    usedi[j] = true;
                                }
                                if (nodes[i].Solution2 != Vector2.zero)
                                {
                                    if (!usedx2[i] && !usedi2[j] && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2)
                                    {
                                        solved2 += 1;
                                        usedx2[i] = true;
                                        usedi2[j] = true;
                                    }
                                }
                            }
                            else
                            {
                                straightness++;
                            }
                        }
                        else
                        {
                            if (!usedx[i] && !usedi[j] && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution)
                            {
                                solved += 1;
                                usedx[i] = true;
                                usedi[j] = true;
                            }
                            else if (nodes[i].Solution2 != Vector2.zero)
                            {
                                if (!usedx2[i] && !usedi2[j] && (Vector2)linePoints[j] + solutionOffset == nodes[i].Solution2)
                                {
                                    solved2 += 1;
                                    usedx2[i] = true;
                                    usedi2[j] = true;
                                }
                            }
                        }
                    }
                }

                // Strict levels also require the solution's cyclic order. Each rotation i compares
                // point j with solution (i+j) mod n, and the search stops at the first full match.
                // For example, with n=3 and i=1 the pairs are 0-1, 1-2 and 2-0. solved ends as the
                // count of the last rotation tried.
                if (strict)
                {
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        solved = 0;
                        for (int j = 0; j < nodes.Length; j++)
                        {
                            if ((Vector2)linePoints[j] + solutionOffset == nodes[(i + j) % nodes.Length].Solution)
                            {
                                solved += 1;
                            }
                        }
                        if (solved == nodes.Length)
                        {
                            break;
                        }
                    }
                }

                // A win needs at least one match, with matches plus straight points covering every
                // node and the straight count equal to the level's requirement.
                if (solved > 0 && solved + straightness == nodes.Length && straightness == Levels.puzzles.puzzle[PUZZLE].straightLines)
                {
                    success = true;
                }
                else if (solved2 > 0 && solved2 + straightness == nodes.Length && straightness == Levels.puzzles.puzzle[PUZZLE].straightLines)
                {
                    success = true;
                }
            }
        }
        else
        {
            // The first goal still equal to Rect.zero receives the padded bounding box of the
            // current points.
            if (WRITE_WALUES)
            {
                for (int i = 0; i < goals.Length; i++)
                {
                    if (goals[i] == Rect.zero)
                    {
                        goals[i] = FindMinMax(linePoints);
                        break;
                    }
                }
            }

            if (WRITE_BACKWARDS)
            {
                for (int j = 0; j < nodes.Length; j++)
                {
                    nodes[j].Node = linePoints[j];
                }
            }

            int goalCheck = 0;

            for (int i = 0; i < goals.Length; i++)
            {
                // Goals reached earlier stay counted without being tested again, so they don't
                // have to be held on later moves.
                if (!solvedGoals[i])
                {
                    solved = 0;
                    for (int j = 0; j < nodes.Length; j++)
                    {
                        // Every node point, the first n entries, must lie inside the rectangle;
                        // Rect.Contains uses only x and y.
                        if (goals[i].Contains(linePoints[j]))
                        {
                            solved++;
                        }
                    }

                    if (solved == nodes.Length)
                    {
                        solvedGoals[i] = true;
                        goalCheck++;
                        // Colours the 4 segments belonging to this goal's outline.
                        previewLine.SetColor(TargetReachedColor, i * 4, i * 4 + 3);
                        if (GameManager.haptic)
                        {
                            TapticManager.Notification(NotificationFeedback.Success);
                        }
                        if (SfxSuccess.enabled)
                        {
                            SfxSuccess.Play();
                        }
                    }
                }
                else
                {
                    goalCheck++;
                }
            }

            // The level is won once every goal has been reached; a level without goals never wins
            // here.
            if (goalCheck == goals.Length && goals.Length > 0)
            {
                success = true;
            }
        }

        // The localized "Move" text is used for a count of one and "Moves" for any other count.
        if (move == 1)
        {
            MoveCounter.text = string.Format(LeanLocalization.GetTranslationText("Move"), move);
        }
        else
        {
            MoveCounter.text = string.Format(LeanLocalization.GetTranslationText("Moves"), move);
        }

        if (success)
        {
            if (GameManager.haptic)
            {
                TapticManager.Notification(NotificationFeedback.Success);
            }
            if (SfxSuccess.enabled)
            {
                SfxSuccess.Play();
            }

            // play stays false so no further moves are taken before the delayed
            // CleanupPuzzle(true) passes its success check.
            play = false;

            // The move count is handed to the level scoring for this list index.
            Levels.ScoreCheck(PUZZLE, move);

            DOVirtual.DelayedCall(2f, () => CleanupPuzzle(true));
            if (floating)
            {
                previewLine.SetColor(Color.white);
                PreviewBG.GetComponentInChildren<SpriteRenderer>().color = PrevBGSuccessColor;                
            }

            if (realID == 1)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("VGood");
            } else if (realID == 2)
            {
                // This message fills the player's display name from CloudOnce into the localized
                // format.
                TutText.GetComponent<Text>().text = string.Format(LeanLocalization.GetTranslationText("GGood"), Cloud.PlayerDisplayName);
            }
            else if (realID == 3)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Welldone");
            }
            else if (realID == 4)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Awesome");
            }
            else if (realID == 5)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Excellent");
            }
            else if (realID == 6)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Welldone");
            }
            else if (realID == 14)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("VGood");
            }
            else if (realID == 15)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Welldone");
            }
            else if (realID == 16)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Excellent");
            }
            else if (realID == 78)
            {
                TutText.GetComponent<Text>().text = LeanLocalization.GetTranslationText("Perfect");
            }
        }
    }

    /// <summary>
    /// Moves the i-th follower of the last actuator move to its flip point, computed from the live
    /// linePoints, which already include earlier moves. It then schedules the next follower, or
    /// EndMove after the last one. With no followers, EndMove runs after 0.1 s.
    /// </summary>
    void Actuator(int i)
    {
        if (myactuate.Count > 0)
        {
            // Each call handles one follower and breaks out; the chain continues through delayed
            // calls so every flip sees the settled result of the previous one.
            while (i < myactuate.Count)
            {
                Vector3 TargetP;
                Vector3 tar = Vector3.zero;
                int ClosestIndex = myactuate[i].GetComponent<NodeData>().id;

                if (closed)
                {
                    // Seam case of a closed path: the target mirrors point 0 across the midpoint
                    // of points 1 and Count - 2, and both copies of point 0 move.
                    if (ClosestIndex == 0 || ClosestIndex == linePoints.Count - 1)
                    {
                        TargetP = Vector3.Lerp(linePoints[1], linePoints[linePoints.Count - 2], 0.5f);
                        TargetP = TargetP + (TargetP - linePoints[ClosestIndex]);
                        TargetP /= gridSize;
                        TargetP = new Vector3(Mathf.Round(TargetP.x), Mathf.Round(TargetP.y), Mathf.Round(TargetP.z));
                        TargetP *= gridSize;
                    }
                    else
                    {
                        TargetP = ClosedActuator(ClosestIndex);
                    }
                }
                else
                {
                    TargetP = ClosedActuator(ClosestIndex);
                }

                // The re-centring target is computed before the tweens start, from the points as
                // they are now with this follower at its target.
                if (floating)
                {
                    tar = FindCentroid(linePoints, ClosestIndex, TargetP, closed);
                }

                if (closed)
                {
                    if (ClosestIndex == 0 || ClosestIndex == linePoints.Count - 1)
                    {
                        // Followers keep their own depth; only the pressed node is brought to the
                        // front.
                        myactuate[i].transform.DOLocalMove(new Vector3(TargetP.x, TargetP.y, myactuate[i].transform.localPosition.z), elastoTime, false).SetEase(easeType).OnPlay(PlaySwoop);
                        DOTween.To(() => linePoints[0], x => linePoints[0] = x, TargetP, elastoTime).SetEase(easeType);
                        DOTween.To(() => linePoints[linePoints.Count - 1], x => linePoints[linePoints.Count - 1] = x, TargetP, elastoTime).SetEase(easeType);
                    }
                    else
                    {
                        ClosedActuatorMove(ClosestIndex, TargetP);
                    }
                }
                else
                {
                    ClosedActuatorMove(ClosestIndex, TargetP);
                }

                if (floating)
                {
                    transform.DOLocalMove(tar, elastoTime, false).SetEase(easeType);
                }

                if (i == myactuate.Count - 1)
                {
                    DOVirtual.DelayedCall(elastoTime + 0.1f, EndMove);
                }
                else
                {
                    int index_id = i + 1;
                    DOVirtual.DelayedCall(elastoTime + 0.1f, () => Actuator(index_id));
                }
                break;
                
                // Same flip rule as in FingerDown: ends mirror through their one neighbour and
                // middle nodes through the midpoint of both, followed by grid snapping.
                Vector3 ClosedActuator(int jj)
                {
                    if (jj == 0)
                    {
                        TargetP = linePoints[jj + 1];
                        TargetP = TargetP + (TargetP - linePoints[jj]);
                        TargetP /= gridSize;
                        TargetP = new Vector3(Mathf.Round(TargetP.x), Mathf.Round(TargetP.y), Mathf.Round(TargetP.z));
                        TargetP *= gridSize;
                    }
                    else if (jj == linePoints.Count - 1)
                    {
                        TargetP = linePoints[jj - 1];
                        TargetP = TargetP + (TargetP - linePoints[jj]);
                        TargetP /= gridSize;
                        TargetP = new Vector3(Mathf.Round(TargetP.x), Mathf.Round(TargetP.y), Mathf.Round(TargetP.z));
                        TargetP *= gridSize;
                    }
                    else
                    {
                        TargetP = Vector3.Lerp(linePoints[jj - 1], linePoints[jj + 1], 0.5f);
                        TargetP = TargetP + (TargetP - linePoints[jj]);
                        TargetP /= gridSize;
                        TargetP = new Vector3(Mathf.Round(TargetP.x), Mathf.Round(TargetP.y), Mathf.Round(TargetP.z));
                        TargetP *= gridSize;
                    }

                    return TargetP;
                }

                // Tweens the follower's object and its line point to tp together.
                void ClosedActuatorMove(int ja, Vector3 tp)
                {
                    myactuate[i].transform.DOLocalMove(new Vector3(tp.x, tp.y, myactuate[i].transform.localPosition.z), elastoTime, false).SetEase(easeType).OnPlay(PlaySwoop);
                    DOTween.To(() => linePoints[ja], x => linePoints[ja] = x, tp, elastoTime).SetEase(easeType);
                }
            }
        }
        else
        {
            DOVirtual.DelayedCall(0.1f, EndMove);
            return;
        }
    }

    /// <summary>
    /// Angles are measured clockwise from +y, because x uses sine and y uses cosine. For example,
    /// radius 2 at 90 degrees gives (2, 0) and at 0 degrees gives (0, 2).
    /// </summary>
    Vector3 GetPointOnCircle(Vector2 origin, float radius, float angle)
    {
        float radians = angle * Mathf.Deg2Rad;
        float x = origin.x + radius * Mathf.Sin(radians);
        float y = origin.y + radius * Mathf.Cos(radians);

        return new Vector3(x, y, 0);
    }

    /// <summary>
    /// Returns the translation that puts the centre of the points' bounding box (not their average)
    /// at puzzleInit. When targetId is given, targetPoint stands in for that point; closed leaves
    /// out the closing copy. For example, points (0,0), (2,0) and (2,2) have centre (1,1), so the
    /// result is puzzleInit - (1,1,0).
    /// </summary>
    Vector3 FindCentroid(List<Vector3> targets, int targetId = -1, Vector3 targetPoint = default(Vector3), bool closed = false)
    {
        // The box starts at the first point, or at targetPoint when point 0 is the one being
        // moved, and the loop widens it from index 1.
        Vector3 check, baseLine = targets[0], baseMax = targets[0];

        int i = targets.Count;

        if (targetId == 0)
        {
            baseLine = targetPoint;
            baseMax = targetPoint;
        }

        if (closed)
        {
            i -= 1;
        }

        for (int j = 1; j < i; j++)
        {
            if (targetId != -1 && j == targetId)
            {
                check = targetPoint;
            }
            else
            {
                check = targets[j];
            }

            if (check.x < baseLine.x)
            {
                baseLine.x = check.x;
            }

            if (check.x > baseMax.x)
            {
                baseMax.x = check.x;
            }

            if (check.y < baseLine.y)
            {
                baseLine.y = check.y;
            }

            if (check.y > baseMax.y)
            {
                baseMax.y = check.y;
            }

            if (check.z < baseLine.z)
            {
                baseLine.z = check.z;
            }

            if (check.z > baseMax.z)
            {
                baseMax.z = check.z;
            }
        }

        return puzzleInit - (baseLine + (0.5f * (baseMax - baseLine)));
    }

    /// <summary>
    /// Returns the 2D bounding box of the points, padded by 0.2 on every side. For example, points
    /// (0,0) and (1,2) give a rectangle at (-0.2,-0.2) with size 1.4 by 2.4.
    /// </summary>
    Rect FindMinMax(List<Vector3> targets)
    {
        Vector3 check, baseLine = targets[0], baseMax = targets[0];

        Vector3 square = Vector3.one * 0.2f;

        int i = targets.Count;

        for (int j = 1; j < i; j++)
        {

            check = targets[j];

            if (check.x < baseLine.x)
            {
                baseLine.x = check.x;
            }

            if (check.x > baseMax.x)
            {
                baseMax.x = check.x;
            }

            if (check.y < baseLine.y)
            {
                baseLine.y = check.y;
            }

            if (check.y > baseMax.y)
            {
                baseMax.y = check.y;
            }

            if (check.z < baseLine.z)
            {
                baseLine.z = check.z;
            }

            if (check.z > baseMax.z)
            {
                baseMax.z = check.z;
            }
        }

        // The Vector3 values convert to Vector2 for the Rect, so z is dropped.
        return new Rect(baseLine - square, (baseMax - baseLine) + (square * 2));
    }

    /// <summary>
    /// Waits until the frame has finished rendering, then passes the name plus ".png" to
    /// zzTransparencyCapture.captureScreenshot.
    /// </summary>
    public IEnumerator Capture(string fileName)
    {
        yield return new WaitForEndOfFrame();
        zzTransparencyCapture.captureScreenshot(fileName + ".png");
    }

}
