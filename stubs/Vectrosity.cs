// Stand-in for Vectrosity, a line renderer: draws nothing, keeps the points, colours and settings that the
// scripts read and write. The points lists are the very lists passed in.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity {
    public enum LineType { Continuous, Discrete, Points }
    public enum Joins { Fill, Weld, None }

    public class VectorLine {
        static Canvas lineCanvas;
        public static Canvas canvas => lineCanvas ? lineCanvas : (lineCanvas = new GameObject("VectorCanvas").AddComponent<Canvas>());

        public string name;
        public List<Vector2> points2;
        public List<Vector3> points3;
        public LineType lineType;
        public bool active = true, continuousTexture;
        public Transform drawTransform;
        public int layer;
        public float textureScale = 1, textureOffset, maxWeldDistance;
        readonly List<Color> colors = new List<Color>();
        GameObject line;

        public VectorLine(string name, List<Vector2> points, Texture texture, float width, LineType lineType = LineType.Discrete, Joins joins = Joins.None)
            : this(name, lineType) {
            points2 = points;
            if (points.Count == 0) while (points.Count < points.Capacity) points.Add(Vector2.zero);
        }

        public VectorLine(string name, List<Vector3> points, Texture texture, float width, LineType lineType = LineType.Discrete, Joins joins = Joins.None)
            : this(name, lineType) {
            points3 = points;
            if (points.Count == 0) while (points.Count < points.Capacity) points.Add(Vector3.zero);
        }

        VectorLine(string name, LineType lineType) {
            this.name = name;
            this.lineType = lineType;
        }

        public RectTransform rectTransform => (RectTransform)(line ? line : (line = new GameObject(name, typeof(RectTransform), typeof(MeshRenderer)))).transform;

        int Segments {
            get {
                int n = points2?.Count ?? points3.Count;
                return lineType == LineType.Discrete ? n / 2 : lineType == LineType.Points ? n : System.Math.Max(0, n - 1);
            }
        }

        // The colour of each segment.
        IList<Color> SegmentColors {
            get {
                while (colors.Count < Segments) colors.Add(Color.white);
                return colors;
            }
        }

        public void SetColor(Color color) => SetColor(color, 0, Segments - 1);
        public void SetColor(Color color, int index) => SetColor(color, index, index);

        public void SetColor(Color color, int startIndex, int endIndex) {
            IList<Color> c = SegmentColors;
            for (int i = System.Math.Max(0, startIndex); i <= endIndex && i < c.Count; i++) c[i] = color;
        }

        // Writes the rect's four sides as four segments (8 points) from index.
        public void MakeRect(Rect rect, int index) {
            var p = new Vector2[] { new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMax, rect.yMin), new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMin, rect.yMax) };
            for (int i = 0; i < 4; i++) {
                Set(index + i * 2, p[i]);
                Set(index + i * 2 + 1, p[(i + 1) % 4]);
            }
        }

        void Set(int i, Vector2 p) {
            if (points3 != null) points3[i] = p;
            else points2[i] = p;
        }

        /// <summary>
        /// Draw and Draw3D do nothing in this stub, while Vectrosity's build the line's mesh from
        /// its points; here points and colours are only held for the scripts to read back.
        /// </summary>
        public void Draw() { }
        public void Draw3D() { }

        public static void Destroy(ref VectorLine line) {
            if (line != null && line.line) Object.Destroy(line.line);
            line = null;
        }

        internal static void Reset() => lineCanvas = null;
    }
}
