using UnityEngine;
using UnityEngine.SceneManagement;

public class SwitchScene : MonoBehaviour
{
    public KeyCode key = KeyCode.Escape;
    public string scene = "";
    // Update is called once per frame
    void Update()
    {
        // GetKeyDown fires once per press, so a held key requests one load.
        if (Input.GetKeyDown(this.key))
        {
            // An empty scene name means quit instead of loading.
            if (scene == null || scene.Length < 1)
            {
                //Do something is not scene
                Application.Quit();
                return;
            }
            SceneManager.LoadScene(scene);
        }
    }
}
