// Stand-in for TextMeshPro's TMP_InputField: the text held; a click selects it, and its selection event calls its listeners.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        public string text { get; set; } = "";
        public SelectionEvent onSelect { get; } = new SelectionEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable()) onSelect.Invoke(text);
        }
    }
}
