using UnityEngine;

/// <summary>
/// The storyboard area of the touch screen: mouseIsOver is true while the pointer is over it, so
/// that a figure dragged from the kit is put on the board when it is released there.
/// </summary>
public class StoryBoard : MonoBehaviour {
    public bool mouseIsOver = false;

    void Update() {
        mouseIsOver = RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, Input.mousePosition);
    }

    void OnDisable() {
        mouseIsOver = false;
    }
}
