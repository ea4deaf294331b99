/*
 * Debug logging contract: messages, disposable steps, wrapped sync and async actions, and getting
 * or clearing the log.
 */
namespace Elvavex.Services;

public interface IDebugService
{
    bool IsEnabled { get; }
    void Log(object sender, string message);
    IDisposable Step(string message);
    void Measure(object sender, string message, Action action);
    Task MeasureAsync(object sender, string message, Func<Task> action);
    string GetLog();
    void Clear();
}
