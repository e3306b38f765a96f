/*
 * Resizes listed UI objects in proportion to how the camera's pixel size compares with a reference
 * resolution. Whenever the camera's pixel rect differs from the one last applied, Update computes
 * one factor and applies it to each entry. ScaleValue applies the same factor to a single integer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Scaler : MonoBehaviour {
    [System.Serializable]
    public class Scalable {
        public Vector2 size;
        public GameObject component;
    }
    public List<Scalable> component;
    public Rect reference = new Rect(0, 0, 1920, 1080);
    private Rect size = Rect.zero;

    /// <summary>
    /// Takes the smaller of the width and height ratios so content fits both axes. For example, a
    /// 960x1080 camera gives ratios 0.5 and 1, so the factor is 0.5 and 40 becomes 20.
    /// </summary>
    public int ScaleValue(int value) {
        Vector2 uiChange = Vector2.one;
        uiChange.x = (float)Camera.main.pixelWidth / reference.width;
        uiChange.y = (float)Camera.main.pixelHeight / reference.height;
        float scale = Mathf.Min(uiChange.x, uiChange.y);
        return Mathf.RoundToInt(value * scale);
    }

    void Update() {
        // size starts as Rect.zero, so the first frame always applies the scale. After that, only
        // a change in the camera's pixel rect reapplies it.
        if (size == Rect.zero || size != Camera.main.pixelRect) {
            foreach (Scalable element in component) {
                Vector2 uiChange = Vector2.one;
                uiChange.x = (float)Camera.main.pixelWidth / reference.width;
                uiChange.y = (float)Camera.main.pixelHeight / reference.height;
                float scale = Mathf.Min(uiChange.x, uiChange.y);

                // Only the first matching kind is scaled. A grid uses both size values as its cell
                // size, a Text uses size.x as its font size, and otherwise each RectTransform axis
                // is set only when its size value is positive.
                GridLayoutGroup group = element.component.GetComponent<GridLayoutGroup>();
                if (group != null) {
                    group.cellSize = new Vector3((scale * element.size.x), (scale * element.size.y));
                } else {
                    Text text = element.component.GetComponent<Text>();
                    if (text != null) {
                        text.fontSize = Mathf.RoundToInt(scale * element.size.x);
                    } else {
                        RectTransform rectTransform = element.component.GetComponent<RectTransform>();
                        if (rectTransform != null) {
                            if (element.size.x > 0)
                                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, scale * element.size.x); ;
                            if (element.size.y > 0)
                                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scale * element.size.y); ;
                        }
                    }
                }
            }
            size = Camera.main.pixelRect;
        }
    }
}
