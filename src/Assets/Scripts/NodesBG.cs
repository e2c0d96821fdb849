/*
 * Drifts a background node by velocity × speed × deltaTime each frame, flipping a velocity
 * component once past ±(screenSize − radius) and still heading outward, so it bounces without
 * flipping back; Start scales sr by twice the radius.
 */
using UnityEngine;

public class NodesBG : MonoBehaviour {

    public Vector2 screenSize;
    public Vector3 velocity;
    public float speed;
    public float radius;
    public SpriteRenderer sr;
    public SpriteRenderer rr;

    void Start () {
        sr.transform.localScale = Vector3.one * radius * 2f;
    }

    void Update () {
        Vector3 pos = transform.localPosition + velocity * speed * Time.deltaTime;
        if (Mathf.Abs(pos.x) > screenSize.x - radius && pos.x * velocity.x > 0) {
            velocity.x = -velocity.x;
        }
        if (Mathf.Abs(pos.y) > screenSize.y - radius && pos.y * velocity.y > 0) {
            velocity.y = -velocity.y;
        }
        transform.localPosition = pos;
    }
}
