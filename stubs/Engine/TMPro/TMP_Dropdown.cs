// Stand-in for TextMeshPro's TMP_Dropdown: options and value held, the caption follows the value, changes call listeners.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        private int _value;

        public RectTransform template { get; }
        public TMP_Text captionText { get; set; }
        public List<OptionData> options { get; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public bool IsExpanded { get; private set; }

        public int value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            if (input == _value || options.Count == 0) return;
            int v = Mathf.Clamp(input, 0, options.Count - 1);
            _value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(_value);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 && _value < options.Count ? options[_value].text ?? "" : "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (string s in options) this.options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        // The list is not drawn: opening and closing only change IsExpanded.
        public void Show()
        {
            if (IsActive() && IsInteractable()) IsExpanded = true;
        }

        public void Hide() => IsExpanded = false;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // TMP_Dropdown itself calls Show on any click and closes through the blocker it places
            // behind the list; in this stub only the left button counts and a click toggles the
            // state.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsExpanded) Hide();
            else Show();
        }
    }
}
