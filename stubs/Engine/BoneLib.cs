// Stand-in for BoneLib: BoneMenu's pages and elements, which the stand-in game shows as text,
// and the Notifier, whose popups it prints.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName;
    }

    public class FunctionElement : Element
    {
        public Action Callback;
    }

    public class StringElement : Element
    {
        public string Value;
        public Action<string> Callback;
    }

    public class BoolElement : Element
    {
        public bool Value;
        public Action<bool> Callback;
    }

    public class Page : Element
    {
        public static readonly Page Root = new Page { ElementName = "Root" };

        public Page Parent;
        public readonly List<Element> Elements = new List<Element>();

        /// <summary>
        /// The color argument is ignored here and in every Create method below, whereas BoneLib
        /// uses it to color the element in the menu.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new Page { Parent = this }, name);

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement { Callback = callback }, name);

        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) =>
            Add(new StringElement { Value = startValue, Callback = callback }, name);

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement { Value = startValue, Callback = callback }, name);

        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element, string name) where T : Element
        {
            element.ElementName = name;
            Elements.Add(element);
            return element;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        INFORMATION,
        WARNING
    }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public bool ShowTitleOnPopup;
        public float PopupLength;
    }

    public static class Notifier
    {
        /// <summary>
        /// PopupLength is ignored because the popup is only printed, whereas BoneLib keeps the
        /// popup on screen for that many seconds.
        /// </summary>
        public static void Send(Notification notification) =>
            Console.WriteLine($"[POPUP {notification.Type}] " +
                (notification.ShowTitleOnPopup ? notification.Title + ": " : "") + notification.Message);
    }
}
