/*
 * Static front for a settable IDebugService. Logging and measuring run only when a service is set
 * and reports itself enabled. Otherwise measured actions still execute, unmeasured, and GetLog
 * returns a fixed text. OnLog is raised through LogChange independently of the service.
 */
using Elvavex.Services;
using System;
using System.Threading.Tasks;

namespace Elvavex.Helpers;

public class DebugHelper
{
    public static IDebugService DebugService { get; set; }

    public static event EventHandler OnLog;
    public static bool IsEnabled => DebugService != null && DebugService.IsEnabled;

    public static void Debug(object sender, string msg)
    {
        if (!IsEnabled)
            return;
        DebugService.Log(sender, msg);
    }

    /// <summary>
    /// Unlike Debug, Step and ClearLog ignore IsEnabled and only check that a service is set. Step
    /// returns null without one, which a using statement accepts.
    /// </summary>
    public static IDisposable Step( string message ) => DebugService?.Step( message );

    public static void MeasureTime(object sender, string msg, Action action)
    {
        if (!IsEnabled)
        {
            action?.Invoke();
            return;
        }
        DebugService.Measure(sender, msg, action);
    }

    public static Task MeasureTimeAsync(object sender, string msg, Func<Task> action)
    {
        if (!IsEnabled)
            return action?.Invoke();
        return DebugService.MeasureAsync(sender, msg, action);
    }

    public static string GetLog() => IsEnabled ? DebugService.GetLog() : "Logging disabled";

    public static void ClearLog()
    {
        DebugService?.Clear();
    }

    public static void LogChange(object sender, EventArgs e)
    {
        OnLog?.Invoke( sender, e );
    }

    public static long SizeOfObject<T>( T obj ) => TestSize<T>.SizeOf( obj );

    public static long SizeOfObject(object obj, Type objectType)
    {
        if( obj == null || objectType == null)
            return 0;
        var methodParams = new object[] { obj };
        // Calls the generic overload through reflection, so TestSize is closed over the given
        // runtime type rather than over object.
        return (long)ReflectionHelper.InvokeGeneric(typeof(DebugHelper), null, new[] { objectType }, "SizeOfObject", ref methodParams);
    }
}
