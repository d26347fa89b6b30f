using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WelvoLio.ViewModels
{
    /// <summary>
    /// LogModel class 
    /// </summary>
    public class SellevanLogViewModel
    {

        /// <summary>
        /// Gets or sets the value of enabled.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventLevel Enabled { get; set; }

        /// <summary>
        /// True from timer start until StopTimer, even after the timer has already fired.
        /// </summary>
        public  bool LogTimerRunning { get; set; }
    }
}
