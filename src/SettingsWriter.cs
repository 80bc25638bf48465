/*
 * Writes settings to a file on a background task and keeps at most one pending snapshot, so rapid
 * saves collapse into the latest. FinishAsync closes the queue and returns the task that ends once
 * it drains.
 */
using System.Threading.Channels;

namespace NightLightMonitor;

/// <summary>Coalesces settings writes in background while preserving the latest state.</summary>
internal sealed class SettingsWriter
{
    /// <summary>
    /// A write while a snapshot is pending replaces that snapshot, so TryWrite succeeds until the
    /// writer is completed.
    /// </summary>
    private readonly Channel<AppSettings> queue = Channel.CreateBounded<AppSettings>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Task completion;
    private string? error;
    public string? Error => Volatile.Read(ref error);

    public SettingsWriter(string path)
    {
        completion = Task.Run(async () =>
        {
            await foreach (var settings in queue.Reader.ReadAllAsync())
            {
                // The first two IOExceptions wait 40 ms and retry. A third IOException, or an
                // UnauthorizedAccessException, records the message and skips this snapshot, and a
                // later success clears it.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        SettingsStore.Save(path, settings);
                        Volatile.Write(ref error, null);
                        break;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        await Task.Delay(40);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Volatile.Write(ref error, $"Instellingen opslaan mislukt: {ex.Message}");
                        break;
                    }
                }
            }
        });
    }

    public void Save(AppSettings settings) => queue.Writer.TryWrite(settings.Snapshot());

    /// <summary>Completes after the latest snapshot was handled.</summary>
    public Task FinishAsync()
    {
        queue.Writer.TryComplete();
        return completion;
    }
}
