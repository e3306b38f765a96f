/*
 * Fits the camera's viewport to the ratio field on Start by shrinking its height or width and
 * centring the rect, so the rest of the screen is left as bars, and sets whether touches also
 * raise mouse events.
 */
using UnityEngine;

public class CameraAspectHandler : MonoBehaviour {
    public bool touchToMouse = true;
    public bool allowSleep = true;
    public float ratio = 1.7777778f;
    private void Start() {
        // Screen aspect divided by the target; for example, 1920x1200 gives 1.6 / 1.7777778 = 0.9,
        // so the rect is full width, 0.9 high and starts at y = 0.05.
        float ratiow = (float)Screen.width / (float)Screen.height / ratio;

        Camera camera = GetComponent<Camera>();
        Rect rect = camera.rect;
        if (ratiow < 1) {
            rect.width = 1.0f;
            rect.height = ratiow;
            rect.x = 0;
            rect.y = (1.0f - ratiow) / 2.0f;
        } else {
            float ratioh = 1.0f / ratiow;
            rect.width = ratioh;
            rect.height = 1.0f;
            rect.x = (1.0f - ratioh) / 2.0f;
            rect.y = 0;
        }
        camera.rect = rect;
        if (Input.simulateMouseWithTouches != touchToMouse) {
            Input.simulateMouseWithTouches = touchToMouse;
        }
        Screen.sleepTimeout = (allowSleep ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting);
    }



}
