// Engine stand-in: renderers and the camera. They hold what the scripts set; nothing is drawn.
namespace UnityEngine {
    public class Renderer : Component {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material material { get => m_Material; set => m_Material = value; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }
}
