/*
 * Builds four invisible 2D box walls just outside the main camera's view, puts them on the
 * obstacle layer as children of this object, and records two points above the top edge in shape
 * and walk. The view size is measured once at Start, so the walls fit the screen as it was then.
 * Deactivating this object at the end also deactivates all four child walls until it is turned on
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

public class GenerateColliders : MonoBehaviour {

    public float z_axis;
    Vector2 screenSize;
    public LayerMask obstacles;
    public Vector2 shape, walk;
    public float widthOfCollider = 2, TopOffset = 2.8f;
    public Dictionary<string, Transform> colliders = new Dictionary<string, Transform>();

	void Start () {
        colliders.Add("Top", new GameObject().transform);
        colliders.Add("Bottom", new GameObject().transform);
        colliders.Add("Right", new GameObject().transform);
        colliders.Add("Left", new GameObject().transform);
        Vector3 camPos = Camera.main.transform.position;

        // Half the visible world width: the distance between the bottom-left and bottom-right
        // screen corners, halved. The next line does the same for height.
        screenSize.x = Vector2.Distance(Camera.main.ScreenToWorldPoint(new Vector2(0, 0)), Camera.main.ScreenToWorldPoint(new Vector2(Screen.width, 0))) * 0.5f;
        screenSize.y = Vector2.Distance(Camera.main.ScreenToWorldPoint(new Vector2(0, 0)), Camera.main.ScreenToWorldPoint(new Vector2(0, Screen.height))) * 0.5f;

        foreach (KeyValuePair<string, Transform> col in colliders)
        {
            col.Value.gameObject.AddComponent<BoxCollider2D>();
            col.Value.name = col.Key + "Collider";
            col.Value.parent = transform;
            if (col.Key == "Left" || col.Key == "Right")
            {
                // Side walls span the full view height, and top and bottom walls span the full
                // width. Each is widthOfCollider thick.
                col.Value.localScale = new Vector3(widthOfCollider, screenSize.y * 2 , widthOfCollider);
            }
            else
                col.Value.localScale = new Vector3(screenSize.x * 2, widthOfCollider, widthOfCollider);
        }
        // Turns the mask into a layer index with log base 2. This expects exactly one bit in the
        // mask: a value of 256 gives layer 8.
        colliders["Right"].gameObject.layer = (int)Mathf.Log(obstacles.value, 2);
        colliders["Left"].gameObject.layer = (int)Mathf.Log(obstacles.value, 2);
        colliders["Top"].gameObject.layer = (int)Mathf.Log(obstacles.value, 2);
        colliders["Bottom"].gameObject.layer = (int)Mathf.Log(obstacles.value, 2);
        // walk is the centre of the top wall, and shape is TopOffset below it. Example: camera y
        // 0, half height 5, thickness 2 gives walk y 6 and shape y 3.2.
        shape = new Vector3(camPos.x , camPos.y + screenSize.y + colliders["Top"].localScale.y * 0.5f-TopOffset, z_axis);
        walk = new Vector3(camPos.x , camPos.y + screenSize.y + colliders["Top"].localScale.y * 0.5f, z_axis);
        // Each wall is pushed out by half its thickness, so its inner face lies exactly on the
        // screen edge.
        colliders["Right"].position = new Vector3(camPos.x + screenSize.x + colliders["Right"].localScale.x * 0.5f, camPos.y, z_axis);
        colliders["Left"].position = new Vector3(camPos.x - screenSize.x - colliders["Left"].localScale.x * 0.5f, camPos.y, z_axis);
        colliders["Top"].position = new Vector3(camPos.x, camPos.y + screenSize.y + colliders["Top"].localScale.y * 0.5f, z_axis);
        colliders["Bottom"].position = new Vector3(camPos.x, camPos.y - screenSize.y - colliders["Bottom"].localScale.y * 0.5f, z_axis);
        
        gameObject.SetActive(false);
    }
}
