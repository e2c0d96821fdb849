/*
 * Animates a background of drifting nodes joined by distance-faded lines drawn with Vectrosity.
 * Start spawns numNodes NodesBG instances with random position, heading, speed and radius, and
 * builds one discrete line holding a segment for every node pair. Update rewrites the segments of
 * near pairs and sets their alpha by distance unless low-power mode is on. LP switches that mode
 * and the frame rate; LightUP plays a sound and a staggered pulse over all nodes.
 */
using System;
using UnityEngine;
using Vectrosity;
using System.Collections.Generic;
using DG.Tweening;

    public sealed class NodeNetwork : MonoBehaviour {
        public Setup NN;
        public NodesBG node;
        Transform[] nodesT;
        SpriteRenderer[] nodesC;
        public Color32 nodeColor;
        /// <summary>
        /// Node i gets ring colour nodeFade[i % nodeFade.Length].
        /// </summary>
        public Color32[] nodeFade;
        public Texture2D lineTex;
        public Color LineColor;
        public int numNodes = 2;
        public float NodeRadiusMin = 0.1f;
        public float NodeRadiusMax = 0.3f;
        public float NodeSpeedMin = 0.1f;
        public float NodeSpeedMax = 0.3f;
        public float LineWidth = 2f;
        public float LineLength = 2f;
        float dis;
        /// <summary>
        /// Loop counters kept as fields and shared by Start, Update and LightUP.
        /// </summary>
        private int x;
        private int i;
        VectorLine myLine;
        private int count;
        private bool LowPower;
        private Vector3 scaleUp = new Vector3(2.5f,2.5f,2.5f);
        public AudioSource SfxSolved;

        private void Start () {
            nodesT = new Transform[numNodes];
            nodesC = new SpriteRenderer[numNodes];
            for (int i = 0; i < numNodes; i++) {
                NodesBG temp = Instantiate (node, new Vector2 (
                    UnityEngine.Random.Range (-NN.screenSize.x + NodeRadiusMin, NN.screenSize.x - NodeRadiusMin),
                    UnityEngine.Random.Range (-NN.screenSize.y + NodeRadiusMin, NN.screenSize.y - NodeRadiusMin)
                ), Quaternion.identity);

                temp.transform.SetParent (transform);
                temp.screenSize = NN.screenSize;
                temp.velocity = Quaternion.AngleAxis (UnityEngine.Random.Range (0f, 360f), Vector3.forward) * Vector3.up;
                temp.speed = UnityEngine.Random.Range (NodeSpeedMin, NodeSpeedMax);
                temp.radius = UnityEngine.Random.Range (NodeRadiusMin, NodeRadiusMax);
                temp.sr.color = nodeColor;
                temp.rr.color = nodeFade[i % nodeFade.Length];
                nodesT[i] = temp.transform;
                nodesC[i] = temp.rr;
            }
            VectorLine.canvas.sortingOrder = -10;
            VectorLine.canvas.renderMode = RenderMode.WorldSpace;
            myLine = new VectorLine ("NodeLines", new List<Vector2> (), lineTex, LineWidth, LineType.Discrete);
            // Two points per unordered pair, in the same order Update walks, so pair k owns points
            // 2k and 2k+1; 5 nodes give 10 pairs and 20 points.
            for (x = 0; x < numNodes - 1; x++) {
                for (i = x; i < numNodes; i++) {
                    if (x != i) {
                            myLine.points2.Add (nodesT[x].localPosition);
                            myLine.points2.Add (nodesT[i].localPosition);
                    }
                }
            }
            // All segments start transparent; Update colours only near pairs.
            myLine.SetColor(Color.clear);
            myLine.Draw();
            LP(false);
        }

        private void Update () {
            if(LowPower == false){
                count = 0;
                for (x = 0; x < numNodes - 1; x++) {
                    for (i = x; i < numNodes; i++) {
                        if (x != i) {
                            // Squared distance is compared with LineLength: with LineLength 2,
                            // pairs within about 1.41 units are drawn, and a squared distance of 1
                            // gives alpha 0.5.
                            dis = Vector2.SqrMagnitude (nodesT[x].localPosition - nodesT[i].localPosition);
                            if (dis <= LineLength) {
                                myLine.points2[count] = nodesT[x].localPosition;
                                myLine.points2[count+1] = nodesT[i].localPosition;
                                LineColor.a = 1f - Mathf.Clamp01 (dis / LineLength);
                                myLine.SetColor (LineColor,count/2);
                            }
                            // Advances for every pair, near or not, to stay aligned with Start's
                            // point layout; pairs that drift apart keep their last points and
                            // colour.
                            count += 2;
                        }
                    }
                }
                myLine.Draw();
            }
        }
        public void LP (bool setting){
            if(setting){
                if (myLine != null) {
                    myLine.active = false;
                    myLine.SetColor(Color.clear);
                }
                LowPower = true;
                // Low power stops line updates, hides the line and caps the frame rate at 30;
                // normal mode restores 60.
                Application.targetFrameRate = 30;
          } else {
                if (myLine != null) {
                    myLine.active = true;
                    }
                LowPower = false;
                Application.targetFrameRate = 60;
          }
        }
        public void LightUP () {
            if (SfxSolved.enabled == true) {
                SfxSolved.Play();
            }
            for (i = 0; i < numNodes; i++) {
                // Staggers pulses by i*0.35/nodeFade.Length seconds, e.g. 0.07 s steps with five
                // fade colours.
                float temp = i*0.35f/nodeFade.Length;
                // Finishing earlier tweens first lets repeated calls restart from scale zero
                // instead of stacking.
                nodesC[i].DOComplete();
                nodesC[i].transform.DOComplete();
                nodesC[i].transform.localScale = Vector3.zero;
                // From() fades alpha from 0.8 back to the current value while scale grows from
                // zero to 2.5.
                nodesC[i].DOFade( 0.8f, 2.0f).From().SetDelay(temp).SetEase(Ease.InOutSine);
                nodesC[i].transform.DOScale(scaleUp, 2.0f).SetDelay(temp).SetEase(Ease.OutSine);
            }
        }
    }
