// Stand-in for the Input System's UI input module: turns Mouse.current into pointer enter, exit and click events.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        private readonly List<GameObject> _hovered = new List<GameObject>();
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();
        private GameObject _pressed;
        private Vector2 _last;

        public override void Process()
        {
            Mouse mouse = Mouse.current;
            EventSystem system = eventSystem;
            if (mouse == null || system == null) return;
            Vector2 at = mouse.position.ReadValue();
            var data = new PointerEventData(system) { position = at, delta = at - _last, button = PointerEventData.InputButton.Left };
            _last = at;
            system.RaycastAll(data, _hits);
            GameObject top = _hits.Count > 0 ? _hits[0].gameObject : null;
            if (_hits.Count > 0) data.pointerCurrentRaycast = _hits[0];

            // The hovered chain is the top hit and its parents: those left get exit, those new get enter.
            var now = new List<GameObject>();
            for (Transform t = top != null ? top.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (GameObject old in _hovered)
                if (old != null && !now.Contains(old)) ExecuteEvents.Execute(old, data, ExecuteEvents.pointerExitHandler);
            foreach (GameObject go in now)
                if (!_hovered.Contains(go)) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerEnterHandler);
            _hovered.Clear();
            _hovered.AddRange(now);

            // A click is a left press and release on the same click handler.
            if (mouse.leftButton.wasPressedThisFrame) _pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                GameObject released = ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
                if (_pressed != null && released == _pressed)
                {
                    ExecuteEvents.Execute(_pressed, data, ExecuteEvents.pointerClickHandler);
                }
                _pressed = null;
            }
        }
    }
}
