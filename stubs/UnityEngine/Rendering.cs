// Engine stand-in: renderers (sprite, mesh, line). They hold what the scripts set; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine {
    public class Renderer : Component {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [NonSerialized] bool m_OwnMaterial;
        [SerializeField] Bounds m_LocalBounds;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>The renderer's own material: the first read copies the shared one, as the engine does.</summary>
        public Material material {
            get {
                if (m_Material != null && !m_OwnMaterial) { m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" }; m_OwnMaterial = true; }
                return m_Material;
            }
            set { m_Material = value; m_OwnMaterial = true; }
        }
        public Material sharedMaterial { get => m_Material; set { m_Material = value; m_OwnMaterial = false; } }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>The drawn area in the object's own space (a sprite's bounds; whatever builds a mesh may set it).</summary>
        public virtual Bounds localBounds { get => m_LocalBounds; set => m_LocalBounds = value; }
        /// <summary>localBounds moved to the object's position and scaled by its lossyScale (rotation ignored).</summary>
        public Bounds bounds {
            get {
                Bounds l = localBounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(l.center), new Vector3(Math.Abs(l.size.x * s.x), Math.Abs(l.size.y * s.y), Math.Abs(l.size.z * s.z)));
            }
        }
    }

    public sealed class SpriteRenderer : Renderer {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public override Bounds localBounds { get => sprite != null ? sprite.bounds : default; set { } }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, Vector3.forward };
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        /// <summary>Takes as many points as positionCount allows.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        public Vector3 GetPosition(int index) => m_Positions[index];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }
}
