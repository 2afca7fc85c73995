// Stand-in for Sodalite's wrist menu API (the real Sodalite library is not available here).
using System;
using System.Collections.Generic;

namespace Sodalite.Api
{
    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);

    public class ButtonClickEventArgs : EventArgs
    {
    }

    /// <summary>A button on the player's wrist menu.</summary>
    public class WristMenuButton
    {
        public WristMenuButton(string text, ButtonClickEvent clickAction)
        {
            Text = text;
            ClickAction = clickAction;
        }

        public string Text { get; set; }
        public ButtonClickEvent ClickAction { get; }

        /// <summary>Host side: the player presses the button.</summary>
        public void Click()
        {
            ClickAction?.Invoke(this, new ButtonClickEventArgs());
        }
    }

    public static class WristMenuAPI
    {
        /// <summary>The buttons of the wrist menu; plug-ins add theirs.</summary>
        public static readonly List<WristMenuButton> Buttons = new List<WristMenuButton>();
    }
}
