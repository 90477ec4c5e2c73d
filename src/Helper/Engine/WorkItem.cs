/*
 * Tracks one running command: its output buffer, its final state and exit code, and a task that
 * completes when it finishes. Snapshot packages these as a JsonMap with a chunk of output.
 * Activity holds a status whose changes raise an event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeZo.Protocol;

namespace MeldeZo.Helper.Engine;

public sealed class WorkItem
{
    public const int MaxReturnedChars = 30000;
    private DateTime? _ended;
    private int _finished;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Done does not run inline inside Finish.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DateTime _started = DateTime.UtcNow;

    public WorkItem(string id) => Id = id;

    public string Id { get; }
    public OutputBuffer Output { get; } = new();
    public string State { get; private set; } = "running";
    public int? ExitCode { get; private set; }
    public Task Done => _done.Task;
    public Action? Stop { get; set; }

    public bool Finish(string state, int? exitCode = null)
    {
        // Only the first call wins; later calls return false and change nothing.
        if (Interlocked.Exchange(ref _finished, 1) != 0) return false;
        ExitCode = exitCode;
        _ended = DateTime.UtcNow;
        State = state;
        _done.TrySetResult(true);
        return true;
    }

    public JsonMap Snapshot(long? offset = null)
    {
        // At most 30000 characters per snapshot; the offsets let callers page through output.
        var (text, from, total) = Output.Read(offset, MaxReturnedChars);
        return new JsonMap
        {
            ["command_id"] = Id,
            ["state"] = State,
            ["exit_code"] = ExitCode,
            ["seconds"] = (long)((_ended ?? DateTime.UtcNow) - _started).TotalSeconds,
            ["output"] = text,
            ["output_from"] = from,
            ["output_total"] = total,
        };
    }
}

public sealed class Activity
{
    public Activity(string verb, string summary, string detail)
    {
        Verb = verb;
        Summary = summary;
        Detail = detail;
    }

    public DateTime Time { get; } = DateTime.Now;
    public string Verb { get; }
    public string Summary { get; }
    public string Detail { get; }
    public string Status { get; private set; } = "running";
    public Func<string> Output { get; set; } = () => "";

    public event Action? Changed;

    public void SetStatus(string status)
    {
        Status = status;
        // Subscribers are notified after the new status is stored.
        Changed?.Invoke();
    }
}
