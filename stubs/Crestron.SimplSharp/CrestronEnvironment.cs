// Stand-in for the processor's SimplSharp library: console, error log, program parameters
// and environment of a processor that identifies as an appliance (not a SIMPL# runtime).
using System;

namespace Crestron.SimplSharp
{
    public enum eDevicePlatform { Appliance, Server }

    public enum eRuntimeEnvironment { SIMPLSharp, Other }

    public enum eProgramStatusEventType { Stopping }

    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>The processor's error log; here written to standard error.</summary>
    public static class ErrorLog
    {
        public static void Notice(string message, params object[] args)
        {
            Console.Error.WriteLine("Notice: " + string.Format(message, args));
        }

        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class InitialParametersClass
    {
        public static string RoomId => "1";

        public static string ControllerPromptName => Environment.MachineName;

        public static string FirmwareVersion => typeof(InitialParametersClass).Assembly.GetName().Version.ToString();
    }

    public static class CrestronEnvironment
    {
        static CrestronEnvironment()
        {
            // The program stops when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ProgramStatusEventHandler?.Invoke(eProgramStatusEventType.Stopping);
        }

        public static eDevicePlatform DevicePlatform => eDevicePlatform.Appliance;

        public static eRuntimeEnvironment RuntimeEnvironment => eRuntimeEnvironment.Other;

        public static event Action<eProgramStatusEventType> ProgramStatusEventHandler;
    }

    /// <summary>A lock object; only created by its callers.</summary>
    public class CCriticalSection
    {
    }
}
