/*
 * Declares what an installer can query and change on a running driver: read methods return views,
 * lists or a report, and every change method returns a CommissioningActionResult. Alarms and
 * timers are addressed by string id, while events and delays are addressed by integer number. The
 * soft tile is read through GetTile and written through SetTile.
 */
using System.Collections.Generic;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.Chome.AlarmClock.Commissioning;

namespace Sellevan.Chome.AlarmClock.Cws
{
    /// <summary>
    /// The commissioning surface an installer can call once the driver
    /// is running.
    /// </summary>
    public interface ICommissioningHost
    {
        string DriverVersion { get; }
        CommissioningStatus GetStatus();
        IReadOnlyList<AlarmView> GetAlarms();
        IReadOnlyList<TimerView> GetTimers();
        NamesView GetNames();
        IReadOnlyList<HistoryView> GetHistory();
        IReadOnlyList<EventLogEntry> GetEventLog();
        /// <summary>
        /// Scenes and chimes come back wrapped in a CatalogueView rather than a plain list, unlike
        /// the other list-returning read methods.
        /// </summary>
        CatalogueView<SceneView> GetScenes();
        CatalogueView<ChimeView> GetChimes();
        TroubleshootReport RunTroubleshooter();

        CommissioningActionResult SaveAlarm(AlarmSaveRequest request);
        CommissioningActionResult DeleteAlarm(string id);
        CommissioningActionResult RunAlarm(string id);
        CommissioningActionResult SaveTimer(TimerSaveRequest request);
        CommissioningActionResult DeleteTimer(string id);
        CommissioningActionResult StartTimer(string id);
        CommissioningActionResult CancelTimer(string id);
        CommissioningActionResult RunTimer(string id);
        /// <summary>
        /// Renaming is offered only for events and delays, both keyed by number; this interface has
        /// no rename method for alarms or timers.
        /// </summary>
        CommissioningActionResult RenameEvent(int number, string name);
        CommissioningActionResult RenameDelay(int number, string name);
        CommissioningActionResult StartDelay(DelayStartRequest request);
        CommissioningActionResult CancelDelay(int number);

        /// <summary>
        /// The soft tile currently on the Chome home page.
        /// </summary>
        TileSettings GetTile();

        /// <summary>
        /// Apply soft-tile settings.
        /// </summary>
        CommissioningActionResult SetTile(TileSettings tile);
    }
}
