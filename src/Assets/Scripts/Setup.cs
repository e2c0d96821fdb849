using UnityEngine;

public class Setup : MonoBehaviour {

    public Vector2 screenSize;
    public bool ScreenTall;

    void Awake () {
        screenSize.y = Camera.main.orthographicSize;
        screenSize.x = screenSize.y * Screen.width / Screen.height;
        ScreenTall = (float)Screen.height / Screen.width > 16f / 9f;
    }

    // Line widths are given for a 1080 pixels wide screen.
    public float ScreenSpaceWidth (float width) {
        return width * Screen.width / 1080f;
    }
}
