using System;
using System.Threading;

namespace Sellevan.LicenceMicroService
{
    /// <summary>
    /// One-shot timer for timed logging. At most one Timer instance exists at a time.
    /// </summary>
    public class LogTimer
    {

        private readonly object timerLock = new object();
        private Timer timer;
        public event EventHandler Elapsed;

        public void StartTimer(double hours)
        {
            lock (timerLock)
            {
                // For example, 2 hours gives 7,200,000 ms. Values above about 596.5 hours do not
                // fit the int due time.
                var milliSec = hours * 60f * 60f * 1000f; // Calculate time in milliseconds assuming 
                // input times are given in hours. 
                StopTimer(); // try to stop timer if it is already running.
                // A period of -1 makes the timer fire once.
                this.timer = new Timer(new TimerCallback(this.TimerCallback), null, (int) milliSec,
                    -1); //starts the timer for elapsed-time event.
            }
        }

        public bool IsRunning
        {
            get { lock(timerLock)
            {
                // Stays true after the timer has fired, until StopTimer runs.
                return (timer != null); //timer runs until it stops.
            }
        }
        }

        public void StopTimer()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    timer.Dispose(); //stops the timer for elapsed-time event.
                    timer = null;
                }
            }
        }

        private void TimerCallback(object state)
        {
            OnElapsed(EventArgs.Empty);
        }

        protected virtual void OnElapsed(EventArgs e)
        {
            Elapsed?.Invoke(this, e);
        }
    }
}
