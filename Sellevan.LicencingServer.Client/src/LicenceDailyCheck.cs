/*
 * Raises CheckNow from a System.Threading.Timer, first 22 hours after construction and then every
 * 24 hours. The timer runs from construction onward, and Start and Stop only decide whether a tick
 * reaches subscribers. After Dispose, any tick that still arrives is dropped.
 */
using System;
using System.Net.Http;
using Sellevan.Core.Utils;
using Newtonsoft.Json;
using System.Threading;

namespace Sellevan.LicencingServer.Client
{
    public class LicenceDailyCheck : IDisposable
    {
        public EventHandler CheckNow;
        private readonly Timer _checkInTimer;
        private bool _disposed;
        private bool _enabled;

        public LicenceDailyCheck()
        {
            _checkInTimer = new Timer(TimerCallback);
            _checkInTimer.Change(new TimeSpan(22, 0, 0), new TimeSpan(1, 0, 0, 0));
        }

        protected virtual async void TimerCallback(object state)
        {
            OnDailyCheckin();
        }

        private void OnDailyCheckin()
        {
            if (_disposed || !_enabled) return;
            CheckNow?.Invoke(this, EventArgs.Empty);
        }

        public void Start()
        {
            _enabled = true;
        }

        public void Stop()
        {
            _enabled = false;
        }

        public void Dispose()
        {
            _disposed = true;
            _checkInTimer?.Dispose();
        }
    }
}
