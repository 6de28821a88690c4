/*
 * An IProgress that calls back on the reporting thread, unlike Progress, which posts to the
 * synchronisation context it was made on. Services use it to collect or forward output as it
 * arrives.
 */
namespace QuanoNix.Services;

internal sealed class SyncProgress(Action<string> report) : IProgress<string>
{
    public void Report(string value) => report(value);
}
