// Stand-in for the Unity UI Toolkit subset the settings-screen code calls (VisualElement tree, Label, Toggle, Tab, DropdownField, change events, UIDocument).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public bool isImmediatePropagationStopped { get; private set; }

        public void StopImmediatePropagation() => isImmediatePropagationStopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T newValue) => new ChangeEvent<T> { newValue = newValue };
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<(Action<EventBase> Callback, TrickleDown Phase)> _callbacks = new List<(Action<EventBase>, TrickleDown)>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }

        public void Add(VisualElement child)
        {
            child.parent?._children.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        public IEnumerable<VisualElement> Children() => _children;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => _callbacks.Add((e => { if (e is TEventType typed) callback(typed); }, useTrickleDown));

        /// <summary>
        /// Dispatches like the UI Toolkit: trickle-down callbacks from the root to the target, then the others from the
        /// target back up; StopImmediatePropagation ends it at once.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            var path = new List<VisualElement>();
            for (var el = this; el != null; el = el.parent) path.Insert(0, el);
            var order = path.Select(el => (el, TrickleDown.TrickleDown))
                .Concat(Enumerable.Reverse(path).Select(el => (el, TrickleDown.NoTrickleDown)));
            foreach (var (el, phase) in order)
            {
                foreach (var cb in el._callbacks.Where(c => c.Phase == phase).ToList())
                {
                    cb.Callback(e);
                    if (e.isImmediatePropagationStopped) return;
                }
            }
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T (with the given name, when one is given) in the tree under e, e included.</summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name)) return match;
            return e.Children().Select(c => c.Q<T>(name)).FirstOrDefault(found => found != null);
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() : this("")
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public Button(Action clickEvent = null)
        {
            if (clickEvent != null) clicked += clickEvent;
        }

        public event Action clicked;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField(string label)
        {
            this.label = label;
        }

        public string label { get; set; }

        /// <summary>A change sends a ChangeEvent through the callbacks registered on this element and its parents.</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label)
        {
        }
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }

        public List<string> choices { get; set; }

        /// <summary>Formats each choice in the opened list; the stored choices stay as they are.</summary>
        public Func<string, string> formatListItemCallback { get; set; }
        /// <summary>Formats the selection shown in the field, applied when the value is set.</summary>
        public Func<string, string> formatSelectedValueCallback { get; set; }

        /// <summary>The selection as shown, formatted when the value was last set.</summary>
        public string text { get; private set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = newValue == null ? "" : formatSelectedValueCallback != null ? formatSelectedValueCallback(newValue) : newValue;
        }
    }

    public class Tab : VisualElement
    {
        public Tab(string label)
        {
            this.label = label;
        }

        public string label { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;

        public VisualElement rootVisualElement => _root ??= new VisualElement { name = gameObject.name + "-container" };
    }
}
