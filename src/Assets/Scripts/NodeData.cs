/*
 * Component data for one node: type, colour, id and its lightning bolts.
 */
using System.Collections.Generic;
using UnityEngine;
using DigitalRuby.LightningBolt;

public class NodeData : MonoBehaviour {
    public LevelsJSON.NodeTypes NodeType;
    public LevelsJSON.NodeColors NodeColor;
    public List<LightningBoltScript> bolts;
    public int id;
}
