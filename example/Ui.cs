// The example's scene-building kit: makes the UI objects a Unity scene would hold.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Builders for panels, labels, buttons, fields, dropdowns, toggles and scroll lists.</summary>
    public static class Ui
    {
        /// <summary>An empty UI object (a panel) under the parent.</summary>
        public static GameObject Panel(string _name, Transform _parent, bool _active = true)
        {
            GameObject go = new GameObject(_name, typeof(RectTransform));
            go.transform.SetParent(_parent, false);
            go.SetActive(_active);
            return go;
        }

        /// <summary>A component on a new UI object under the parent.</summary>
        public static T Make<T>(string _name, Transform _parent) where T : Component
        {
            return Panel(_name, _parent).AddComponent<T>();
        }

        /// <summary>A label.</summary>
        public static Text Label(string _name, Transform _parent, string _text = "")
        {
            Text t = Make<Text>(_name, _parent);
            t.text = _text;
            return t;
        }

        /// <summary>A button with a child label; the handler, if any, is wired to onClick.</summary>
        public static Button Btn(string _label, Transform _parent, UnityAction _onClick = null, string _name = null)
        {
            Button b = Make<Button>(_name ?? _label, _parent);
            b.image = b.gameObject.AddComponent<Image>();
            Label("Text", b.transform, _label);
            if (_onClick != null)
            {
                b.onClick.AddListener(_onClick);
            }
            return b;
        }

        /// <summary>A text field.</summary>
        public static InputField Field(string _name, Transform _parent)
        {
            return Make<InputField>(_name, _parent);
        }

        /// <summary>A dropdown.</summary>
        public static Dropdown Drop(string _name, Transform _parent)
        {
            return Make<Dropdown>(_name, _parent);
        }

        /// <summary>A toggle.</summary>
        public static Toggle Tog(string _name, Transform _parent, bool _on = false)
        {
            Toggle t = Make<Toggle>(_name, _parent);
            t.SetIsOnWithoutNotify(_on);
            return t;
        }

        /// <summary>A picture.</summary>
        public static Image Img(string _name, Transform _parent)
        {
            return Make<Image>(_name, _parent);
        }

        /// <summary>A scroll list with its "Content" child.</summary>
        public static ScrollRect Scroll(string _name, Transform _parent)
        {
            ScrollRect s = Make<ScrollRect>(_name, _parent);
            s.content = (RectTransform)Panel("Content", s.transform).transform;
            return s;
        }

        /// <summary>A scroll list whose content fits its size to its children.</summary>
        public static ScrollRect SizedScroll(string _name, Transform _parent)
        {
            ScrollRect s = Scroll(_name, _parent);
            s.content.gameObject.AddComponent<SetContentSize>();
            return s;
        }

        /// <summary>A prefab template (outside the world, no messages) that Instantiate copies.</summary>
        public static GameObject Template(string _name, Action<GameObject> _fill = null)
        {
            return Engine.Template(() =>
            {
                GameObject go = Panel(_name, null);
                _fill?.Invoke(go);
                return go;
            });
        }

        /// <summary>A button template (Button with an Image and a child Text).</summary>
        public static GameObject ButtonTemplate(string _name)
        {
            return Engine.Template(() => Btn(_name, null).gameObject);
        }
    }
}
