/*
 * Produces the whole panel UI definition as one XML string: a tile, ten layouts (pages) and two
 * delete confirmations. Build calls each page writer in a fixed order, and each writer wraps its
 * controls in Open and Close. The main, event-pick, scene, chime and history pages take their
 * content from the PanelModel passed to Build; the others are fixed. Controls show values through
 * {name} placeholders and fire "command:name" actions, some with an item key appended such as
 * openAlarm_key, so whatever handles commands must recognise exactly these names. Free text goes
 * through Escape, and keys are reduced by Id before they become control ids.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Sellevan.Chome.AlarmClock.Ui
{
    public static class AlarmClockUi
    {
        /// <summary>
        /// These page names are used both as layout ids in Open and as "show:" navigation targets,
        /// so renaming one changes both ends.
        /// </summary>
        public const string MainPage = "MainPage";
        public const string AlarmPage = "AlarmPage";
        public const string RepeatPage = "RepeatPage";
        public const string TimerPage = "TimerPage";
        public const string EventPickPage = "EventPickPage";
        public const string ScenePickPage = "ScenePickPage";
        public const string ChimePickPage = "ChimePickPage";
        public const string HistoryPage = "HistoryPage";
        public const string EventNamesPage = "EventNamesPage";
        public const string DelayNamesPage = "DelayNamesPage";

        /// <summary>
        /// Referenced by "showalert:" on the delete buttons and by the confirmation elements Build
        /// writes under alerts.
        /// </summary>
        public const string ConfirmDeleteAlarm = "confirmDeleteAlarm";
        public const string ConfirmDeleteTimer = "confirmDeleteTimer";

        /// <summary>
        /// Monday-first and index-aligned with DayNames. Repeat builds control ids "day" + key and
        /// bindings "{repeat" + key + "}", for example dayMon and {repeatMon}.
        /// </summary>
        public static readonly string[] DayKeys = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// Writes the panel's boolean literal form, "#true" or "#false", the same form Open writes
        /// inline.
        /// </summary>
        private static string XmlBool(bool value)
        {
            return value ? "#true" : "#false";
        }

        /// <summary>
        /// Writes the layouts in the order of the calls below, then the confirmations. The tile
        /// always opens MainPage, and its status text comes from the {tileStatus} binding.
        /// </summary>
        public static string Build(PanelModel model)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<uidefinition>");
            xml.AppendLine("  <version ver=\"1.0\" />");
            xml.AppendLine("  <tile icon=\"#icTimeRegular\" status=\"{tileStatus}\" showinhomepage=\"" + XmlBool(model.ShowOnHomePage) + "\" showinroompage=\"" + XmlBool(model.ShowOnRoomPage) + "\" navigation=\"show:MainPage\" />");
            xml.AppendLine("  <layouts>");
            Main(xml, model);
            Alarm(xml);
            Repeat(xml);
            Timer(xml);
            EventPick(xml, model);
            ScenePick(xml, model);
            ChimePick(xml, model);
            History(xml, model);
            EventNames(xml);
            DelayNames(xml);
            xml.AppendLine("  </layouts>");
            xml.AppendLine("  <alerts>");
            // The proceed action is a bare deleteAlarm command that carries no alarm key. After it
            // runs, the panel returns to MainPage.
            xml.AppendLine("    <confirmation id=\"" + ConfirmDeleteAlarm + "\" messagelabel=\"Delete this alarm?\" cancelbuttonlabel=\"Cancel\" proceedbuttonlabel=\"Delete\" proceedaction=\"command:deleteAlarm\" navigation=\"show:MainPage\" />");
            xml.AppendLine("    <confirmation id=\"" + ConfirmDeleteTimer + "\" messagelabel=\"Delete this timer?\" cancelbuttonlabel=\"Cancel\" proceedbuttonlabel=\"Delete\" proceedaction=\"command:deleteTimer\" navigation=\"show:MainPage\" />");
            xml.AppendLine("  </alerts>");
            xml.AppendLine("</uidefinition>");
            return xml.ToString();
        }

        private static void Main(StringBuilder xml, PanelModel model)
        {
            // MainPage is the only layout opened with isDefault true.
            Open(xml, MainPage, "Alarms and Timers", true);
            // The licence line is shown only while the model reports no licence.
            if (!model.Licensed)
            {
                xml.AppendLine("        <textdisplay id=\"licence\" title=\"Licence\" line1label=\"{licenceText}\" />");
            }

            xml.AppendLine("        <subheader id=\"shAlarms\" label=\"Alarms\" />");
            foreach (PanelItem alarm in model.Alarms)
            {
                // The control id uses the sanitised key, but the action uses the raw key. For
                // example, key "a-1" gives id "al_a1" and action "command:openAlarm_a-1". The
                // label joins Label and Detail with two spaces before escaping.
                xml.AppendLine("        <button id=\"al_" + Id(alarm.Key) + "\" icon=\"#icTimeRegular\" label=\"" + Escape(alarm.Label + "  " + alarm.Detail) +
                    "\" action=\"command:openAlarm_" + alarm.Key + "\" navigation=\"show:" + AlarmPage + "\" />");
            }

            // A placeholder row is added only when there are no alarms. The timer section has no
            // such row.
            if (model.Alarms.Count == 0)
            {
                xml.AppendLine("        <textdisplay id=\"noAlarms\" title=\"No alarms yet\" line1label=\"Add one below.\" />");
            }

            xml.AppendLine("        <button id=\"addAlarm\" icon=\"#icPlus\" label=\"Add alarm\" action=\"command:addAlarm\" navigation=\"show:" + AlarmPage + "\" />");

            xml.AppendLine("        <subheader id=\"shTimers\" label=\"Timers\" />");
            foreach (PanelItem timer in model.Timers)
            {
                xml.AppendLine("        <button id=\"tm_" + Id(timer.Key) + "\" icon=\"#icTimer\" label=\"" + Escape(timer.Label + "  " + timer.Detail) +
                    "\" action=\"command:openTimer_" + timer.Key + "\" navigation=\"show:" + TimerPage + "\" />");
            }
            xml.AppendLine("        <button id=\"addTimer\" icon=\"#icPlus\" label=\"Add timer\" action=\"command:addTimer\" navigation=\"show:" + TimerPage + "\" />");

            xml.AppendLine("        <subheader id=\"shMore\" label=\"More\" />");
            // Opening History also sends refreshUi, but the rows shown are the ones model.History
            // held when Build ran.
            xml.AppendLine("        <button id=\"history\" icon=\"#icList\" label=\"History\" action=\"command:refreshUi\" navigation=\"show:" + HistoryPage + "\" />");
            xml.AppendLine("        <button id=\"eventNames\" icon=\"#icFineTuneRegular\" label=\"Event names\" navigation=\"show:" + EventNamesPage + "\" />");
            xml.AppendLine("        <button id=\"delayNames\" icon=\"#icTimeRegular\" label=\"Passthru delay names\" navigation=\"show:" + DelayNamesPage + "\" />");
            Close(xml);
        }

        private static void Alarm(StringBuilder xml)
        {
            // The alarm page is fixed text. Everything specific to an alarm comes through
            // placeholders such as {alarmLabel} and {alarmTime}, so their values must describe
            // whichever alarm was last opened.
            Open(xml, AlarmPage, "Alarm", false);
            xml.AppendLine("        <textentry id=\"alarmLabel\" label=\"Name\" value=\"{alarmLabel}\" />");
            xml.AppendLine("        <subheader id=\"shTime\" label=\"Time\" />");
            xml.AppendLine("        <textdisplay id=\"alarmTime\" title=\"Goes off at\" line1label=\"{alarmTime}\" />");
            // Each pair produces ids prefix + "Down" and prefix + "Up", for example hourDown and
            // hourUp, wired to the named commands.
            ButtonPair(xml, "hour", "Hour -1", "alarmHourDown", "Hour +1", "alarmHourUp");
            ButtonPair(xml, "min5", "Minutes -5", "alarmMinuteDown5", "Minutes +5", "alarmMinuteUp5");
            ButtonPair(xml, "min1", "Minute -1", "alarmMinuteDown", "Minute +1", "alarmMinuteUp");

            xml.AppendLine("        <subheader id=\"shRepeat\" label=\"Repeat\" />");
            xml.AppendLine("        <button id=\"repeat\" icon=\"#icCalendar\" label=\"{alarmRepeatText}\" navigation=\"show:" + RepeatPage + "\" />");
            // The "alarm" prefix keeps these control ids apart from the Timer page's copies.
            Actions(xml, "alarm");

            xml.AppendLine("        <subheader id=\"shOn\" label=\"On or off\" />");
            xml.AppendLine("        <checkbox id=\"alarmEnabled\" label=\"Alarm on\" secondarylabel=\"{alarmStatusText}\" value=\"{alarmEnabled}\" />");
            // Sends runTarget with no key, just as the delete confirmation sends no key.
            xml.AppendLine("        <button id=\"alarmTest\" icon=\"#icPlay\" label=\"Run it now\" action=\"command:runTarget\" />");
            xml.AppendLine("        <button id=\"alarmDelete\" icon=\"#icTrash\" label=\"Delete alarm\" navigation=\"showalert:" + ConfirmDeleteAlarm + "\" />");
            Close(xml);
        }

        private static void Repeat(StringBuilder xml)
        {
            Open(xml, RepeatPage, "Repeat", false);
            xml.AppendLine("        <subheader id=\"shDays\" label=\"Repeat on\" />");
            // Relies on DayKeys and DayNames having the same length, seven, with matching order.
            for (int i = 0; i < DayKeys.Length; i++)
            {
                xml.AppendLine("        <checkbox id=\"day" + DayKeys[i] + "\" label=\"" + DayNames[i] + "\" value=\"{repeat" + DayKeys[i] + "}\" />");
            }
            // Sends clearRepeat and returns to the alarm page. "Done" below only navigates back.
            xml.AppendLine("        <button id=\"noRepeat\" label=\"Once only (no repeat)\" action=\"command:clearRepeat\" navigation=\"back\" />");
            xml.AppendLine("        <button id=\"repeatDone\" label=\"Done\" navigation=\"back\" />");
            Close(xml);
        }

        private static void Timer(StringBuilder xml)
        {
            Open(xml, TimerPage, "Timer", false);
            xml.AppendLine("        <textentry id=\"timerLabel\" label=\"Name\" value=\"{timerLabel}\" />");
            xml.AppendLine("        <subheader id=\"shRun\" label=\"Timer\" />");
            xml.AppendLine("        <textdisplay id=\"timerStatus\" title=\"{timerDuration}\" line1label=\"{timerStatusText}\" />");
            xml.AppendLine("        <button id=\"timerStart\" icon=\"#icPlay\" label=\"{timerStartLabel}\" action=\"command:startTimer\" />");
            // Visible only while the {timerRunning} binding is true.
            xml.AppendLine("        <button id=\"timerCancel\" icon=\"#icStopCircled\" label=\"Cancel\" action=\"command:cancelTimer\" visible=\"{timerRunning}\" />");

            xml.AppendLine("        <subheader id=\"shLength\" label=\"Length\" />");
            // The hour and minute buttons step by 1, and the seconds buttons by 5, as their labels
            // state.
            ButtonPair(xml, "th", "Hours -1", "timerHoursDown", "Hours +1", "timerHoursUp");
            ButtonPair(xml, "tm", "Minutes -1", "timerMinutesDown", "Minutes +1", "timerMinutesUp");
            ButtonPair(xml, "ts", "Seconds -5", "timerSecondsDown", "Seconds +5", "timerSecondsUp");

            Actions(xml, "timer");
            xml.AppendLine("        <button id=\"timerDelete\" icon=\"#icTrash\" label=\"Delete timer\" navigation=\"showalert:" + ConfirmDeleteTimer + "\" />");
            Close(xml);
        }

        /// <summary>
        /// Only the control ids get the page prefix. The bindings and commands are identical on the
        /// alarm and timer pages, so the values behind them must follow whichever item is open.
        /// </summary>
        private static void Actions(StringBuilder xml, string page)
        {
            xml.AppendLine("        <subheader id=\"" + page + "ShDoes\" label=\"When it goes off\" />");
            xml.AppendLine("        <button id=\"" + page + "PickEvents\" icon=\"#icFineTuneRegular\" label=\"{targetEventsText}\" navigation=\"show:" + EventPickPage + "\" />");
            // loadScenes is sent as the picker opens. The scene buttons on that page are the ones
            // model.Scenes held when Build ran.
            xml.AppendLine("        <button id=\"" + page + "PickScene\" icon=\"#icLightsOnRegular\" label=\"{targetSceneText}\" action=\"command:loadScenes\" navigation=\"show:" + ScenePickPage + "\" />");
            xml.AppendLine("        <button id=\"" + page + "PickChime\" icon=\"#icAudioOn\" label=\"{targetChimeText}\" action=\"command:loadChimes\" navigation=\"show:" + ChimePickPage + "\" />");
        }

        private static void EventPick(StringBuilder xml, PanelModel model)
        {
            Open(xml, EventPickPage, "Events to raise", false);
            xml.AppendLine("        <subheader id=\"shPick\" label=\"Raise these events\" />");
            // There are always ten slots, numbered from 1. Names come from model.EventNames by
            // position, and missing ones fall back to "Event n". With three names, slots 4 to 10
            // read "Event 4" to "Event 10", and any names past the tenth are not shown.
            for (int i = 1; i <= 10; i++)
            {
                string name = i <= model.EventNames.Count ? model.EventNames[i - 1] : "Event " + i;
                xml.AppendLine("        <checkbox id=\"pickEvent" + i + "\" label=\"" + Escape(name) + "\" value=\"{pickEvent" + i + "}\" />");
            }
            xml.AppendLine("        <button id=\"pickDone\" label=\"Done\" navigation=\"back\" />");
            Close(xml);
        }

        private static void ScenePick(StringBuilder xml, PanelModel model)
        {
            Open(xml, ScenePickPage, "Lighting scene", false);
            xml.AppendLine("        <textdisplay id=\"scenesStatus\" title=\"Lighting\" line1label=\"{scenesStatusText}\" />");
            xml.AppendLine("        <button id=\"sceneNone\" icon=\"#icLightsOffDisabled\" label=\"No lighting scene\" action=\"command:clearScene\" navigation=\"back\" />");

            // Subheader ids use a running number (shRoom0, shRoom1, ...) rather than the room
            // name, which could hold characters not allowed in ids.
            int group = 0;
            // Scenes with a null Group are gathered under "Other". GroupBy keeps groups in the
            // order they first appear and keeps scenes in their original order within each group.
            foreach (IGrouping<string, PanelItem> room in model.Scenes.GroupBy(s => s.Group ?? "Other"))
            {
                xml.AppendLine("        <subheader id=\"shRoom" + group++ + "\" label=\"" + Escape(room.Key) + "\" />");
                foreach (PanelItem scene in room)
                {
                    // Uses the same pattern as the alarm buttons: a sanitised key in the id, the
                    // raw key in pickScene_, and a return to the previous page after picking.
                    xml.AppendLine("        <button id=\"sc_" + Id(scene.Key) + "\" icon=\"#icGenericScene1\" label=\"" + Escape(scene.Label) +
                        "\" action=\"command:pickScene_" + scene.Key + "\" navigation=\"back\" />");
                }
            }
            xml.AppendLine("        <button id=\"scenesReload\" label=\"Reload scenes\" action=\"command:loadScenes\" />");
            Close(xml);
        }

        private static void ChimePick(StringBuilder xml, PanelModel model)
        {
            Open(xml, ChimePickPage, "Sonos chime", false);
            xml.AppendLine("        <textdisplay id=\"chimesStatus\" title=\"Sonos Chime\" line1label=\"{chimesStatusText}\" />");
            xml.AppendLine("        <button id=\"chimeNone\" icon=\"#icAudioOffDisabled\" label=\"No chime\" action=\"command:clearChime\" navigation=\"back\" />");
            // Chimes are listed flat, in model order, with no grouping.
            foreach (PanelItem chime in model.Chimes)
            {
                xml.AppendLine("        <button id=\"ch_" + Id(chime.Key) + "\" icon=\"#icAudioOn\" label=\"" + Escape(chime.Label) +
                    "\" action=\"command:pickChime_" + chime.Key + "\" navigation=\"back\" />");
            }
            xml.AppendLine("        <button id=\"chimesReload\" label=\"Reload chimes\" action=\"command:loadChimes\" />");
            Close(xml);
        }

        private static void History(StringBuilder xml, PanelModel model)
        {
            Open(xml, HistoryPage, "History", false);
            xml.AppendLine("        <subheader id=\"shHistory\" label=\"Most recent first\" />");
            int index = 0;
            foreach (PanelItem row in model.History)
            {
                // Row ids are numbered h0, h1 and so on. Rows appear in model.History order, so
                // the "Most recent first" heading depends on the model already being sorted that
                // way.
                xml.AppendLine("        <textdisplay id=\"h" + index++ + "\" title=\"" + Escape(row.Group + "  " + row.Label) +
                    "\" line1label=\"" + Escape(row.Detail) + "\" />");
            }
            if (model.History.Count == 0)
            {
                xml.AppendLine("        <textdisplay id=\"noHistory\" title=\"Nothing yet\" line1label=\"Alarms, timers and delays appear here when they go off.\" />");
            }
            Close(xml);
        }

        private static void EventNames(StringBuilder xml)
        {
            Open(xml, EventNamesPage, "Event names", false);
            xml.AppendLine("        <textdisplay id=\"eventNamesHelp\" title=\"Programming events\" line1label=\"These names appear in Crestron Home programming. Alarms and timers raise them.\" />");
            // Ten name fields bound to {eventName1} through {eventName10}, matching the ten slots
            // on the event picker.
            for (int i = 1; i <= 10; i++)
            {
                xml.AppendLine("        <textentry id=\"eventName" + i + "\" label=\"Event " + i + "\" value=\"{eventName" + i + "}\" />");
            }
            Close(xml);
        }

        private static void DelayNames(StringBuilder xml)
        {
            Open(xml, DelayNamesPage, "Passthru delay names", false);
            xml.AppendLine("        <textdisplay id=\"delayNamesHelp\" title=\"Passthru delays\" line1label=\"Start one from programming with Start passthru delay; its event is raised when it runs out.\" />");
            for (int i = 1; i <= 10; i++)
            {
                // Ten delay name fields bound to {delayName1} through {delayName10}.
                xml.AppendLine("        <textentry id=\"delayName" + i + "\" label=\"Delay " + i + "\" value=\"{delayName" + i + "}\" />");
            }
            Close(xml);
        }

        private static void Open(StringBuilder xml, string id, string title, bool isDefault)
        {
            // The title is escaped, but the id is written as given, so callers pass only the fixed
            // page constants.
            xml.AppendLine("    <layout id=\"" + id + "\" title=\"" + Escape(title) + "\" isdefaultlayout=\"#" + (isDefault ? "true" : "false") + "\">");
            xml.AppendLine("      <controls>");
        }

        private static void Close(StringBuilder xml)
        {
            xml.AppendLine("      </controls>");
            xml.AppendLine("    </layout>");
        }

        /// <summary>
        /// Labels and commands are inserted without Escape, which is fine only because every caller
        /// passes fixed literals.
        /// </summary>
        private static void ButtonPair(StringBuilder xml, string id, string downLabel, string downCommand, string upLabel, string upCommand)
        {
            xml.AppendLine("        <buttongroup>");
            xml.AppendLine("          <button id=\"" + id + "Down\" label=\"" + downLabel + "\" action=\"command:" + downCommand + "\" />");
            xml.AppendLine("          <button id=\"" + id + "Up\" label=\"" + upLabel + "\" action=\"command:" + upCommand + "\" />");
            xml.AppendLine("        </buttongroup>");
        }

        /// <summary>Control ids must be letters and digits only.</summary>
        private static string Id(string key)
        {
            // Keeps only characters that char.IsLetterOrDigit accepts, which includes non-ASCII
            // letters. A null key gives an empty string. For example, "kitchen-1 " becomes
            // "kitchen1".
            return new string((key ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>Escape XML and turn braces into parentheses so the panel does not read them as its own placeholders.</summary>
        public static string Escape(string value)
        {
            // Null and empty input both give an empty string, so callers can pass unset labels.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Braces are swapped first. "&" is replaced before the other characters so the
            // entities added after it are not escaped twice. Example: "Wake {me} & go" becomes
            // "Wake (me) &amp; go".
            return value
                .Replace("{", "(").Replace("}", ")")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        public static string Number(int value)
        {
            // Formats with the invariant culture, so the digits do not depend on the controller's
            // culture settings.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
