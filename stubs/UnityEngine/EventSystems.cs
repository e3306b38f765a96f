// Engine stand-in: UnityEngine.EventSystems. The event system finds the UI graphics under a screen
// point and sends a mouse click to the handler under it, as the engine's input module does.
using System;
using System.Collections.Generic;
using UnityEngine.Host;
using UnityEngine.UI;

namespace UnityEngine.EventSystems {
    public abstract class UIBehaviour : MonoBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        /// <summary>-1 for the left mouse button, as the engine numbers it.</summary>
        public InputButton button { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public GameObject pointerPress { get; set; }
    }

    public struct RaycastResult {
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition;
        public int index;
    }

    public class EventSystem : UIBehaviour {
        [NonSerialized] GameObject m_Selected, m_Pressed;

        /// <summary>The first enabled event system in the scene, or null.</summary>
        public static EventSystem current {
            get {
                foreach (GameObject go in Engine.SceneObjects())
                    if (go.activeInHierarchy)
                        foreach (Component c in go.components)
                            if (c is EventSystem es && !es.destroyed && es.enabled) return es;
                return null;
            }
        }
        public void SetSelectedGameObject(GameObject selected) => m_Selected = selected;

        /// <summary>Every active graphic that takes raycasts and whose rect holds the point, topmost
        /// (last in hierarchy order) first. UI rects are in screen pixels (an overlay canvas).</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) {
            raycastResults.Clear();
            var hits = new List<GameObject>();
            foreach (var (go, _) in Engine.Hierarchy()) {
                if (!(go.m_Transform is RectTransform rt) || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is Graphic g && !g.destroyed && g.enabled && g.raycastTarget && rt.WorldRect().Contains(eventData.position)) { hits.Add(go); break; }
            }
            for (int i = hits.Count - 1; i >= 0; i--)
                raycastResults.Add(new RaycastResult { gameObject = hits[i], screenPosition = eventData.position, index = raycastResults.Count });
        }

        /// <summary>The pointer step: a left press and release over the same handler is a click.</summary>
        void Update() {
            bool down = Input.GetMouseButtonDown(0), up = Input.GetMouseButtonUp(0);
            if ((!down && !up) || current != this) return;
            var e = new PointerEventData(this) { position = Input.mousePosition };
            var hits = new List<RaycastResult>();
            RaycastAll(e, hits);
            if (hits.Count > 0) e.pointerCurrentRaycast = hits[0];
            GameObject handler = hits.Count > 0 ? ClickHandler(hits[0].gameObject) : null;
            if (down) m_Pressed = handler;
            if (!up) return;
            GameObject pressed = m_Pressed;
            m_Pressed = null;
            if (handler == null || handler != pressed) return;
            e.pointerPress = handler;
            foreach (Component c in handler.components.ToArray()) {
                if (!(c is IPointerClickHandler h) || c.destroyed || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                try { h.OnPointerClick(e); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>The object itself or its nearest parent that has an enabled click handler.</summary>
        static GameObject ClickHandler(GameObject go) {
            for (Transform t = go.m_Transform; t != null; t = t.parentInternal)
                foreach (Component c in t.m_GameObject.components)
                    if (c is IPointerClickHandler && !c.destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.m_GameObject;
            return null;
        }
    }
}
