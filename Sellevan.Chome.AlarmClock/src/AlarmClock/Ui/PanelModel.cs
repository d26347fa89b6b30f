using System.Collections.Generic;

namespace Sellevan.Chome.AlarmClock.Ui
{
    /// <summary>What the panel shows, gathered by the driver for AlarmClockUi.Build.</summary>
    public sealed class PanelModel
    {
        /// <summary>False while the licence blocks actions; the main page then shows the licence text.</summary>
        public bool Licensed { get; set; }
        public bool ShowOnHomePage { get; set; }
        public bool ShowOnRoomPage { get; set; }
        public List<PanelItem> Alarms { get; set; } = new List<PanelItem>();
        public List<PanelItem> Timers { get; set; } = new List<PanelItem>();
        /// <summary>Event names in number order, Event 1 first.</summary>
        public List<string> EventNames { get; set; } = new List<string>();
        /// <summary>Most recent first.</summary>
        public List<PanelItem> History { get; set; } = new List<PanelItem>();
        public List<PanelItem> Scenes { get; set; } = new List<PanelItem>();
        public List<PanelItem> Chimes { get; set; } = new List<PanelItem>();
    }

    /// <summary>One row of a panel list. Key names the row's command; Group is the heading it sits under.</summary>
    public sealed class PanelItem
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Detail { get; set; }
        public string Group { get; set; }
    }
}
