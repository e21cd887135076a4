/*
 * A logger that discards every entry: it opens no scope, reports every level as disabled, and Log
 * does nothing.
 */
using Microsoft.Extensions.Logging;

namespace ZALDEREN.Security.SecretManagement.Database.Factories;

public class NullLogger<T> : ILogger<T>
{
    public IDisposable? BeginScope<TState>(TState state) => null;
    public bool IsEnabled(LogLevel logLevel) => false;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {  /* NO-OP */  }
}
