// Stand-in for TextMeshPro's TMP_InputField: the text held, its selection event calls its listeners.
using System;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        public string text { get; set; } = "";
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
    }
}
