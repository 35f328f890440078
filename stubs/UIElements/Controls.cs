// Stand-in for the UI Toolkit controls the views use: TextElement and Label (text), Button (clicked,
// raised by a ClickEvent on an enabled button), Image (sprite), the value fields Slider and Toggle
// (a value change sends a ChangeEvent; SetValueWithoutNotify does not) and RegisterValueChangedCallback.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; } = string.Empty;

        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent)
            {
                clicked?.Invoke();
            }
        }
    }

    public class Image : VisualElement
    {
        public Sprite sprite { get; set; }

        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleAndCrop;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public virtual TValueType value
        {
            get => _value;
            set
            {
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                // The change is sent whether or not the field is in a panel, while UI Toolkit sets
                // a detached field's value without an event.
                if (!Equals(previous, _value))
                {
                    SendEvent(ChangeEvent<TValueType>.GetPooled());
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
        }
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }

        public float highValue { get; set; } = 10f;

        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue)));
        }
    }

    public class Toggle : BaseField<bool>
    {
        public string text { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler)
            {
                return false;
            }

            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler)
            {
                return false;
            }

            handler.UnregisterCallback(callback);
            return true;
        }
    }
}
