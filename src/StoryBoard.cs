using UnityEngine;

/// <summary>
/// The storyboard area of the touch screen: mouseIsOver is true while the pointer is over it, so
/// that a figure dragged from the kit is put on the board when it is released there. It is read at
/// the moment it is asked, as the pointer's enter and exit come before its release in the engine.
/// </summary>
public class StoryBoard : MonoBehaviour {
    public bool mouseIsOver => isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, Input.mousePosition);
}
