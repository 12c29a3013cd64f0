namespace Dalnono.Host.Diagnostics;

/// <summary>
/// The latest result of the candle database check, shown by /health. Until the first check has
/// run it reads healthy with no check time, so the host answers as up while it starts.
/// </summary>
public sealed class DataIntegrityReport
{
    private readonly object _gate = new();
    private bool _isHealthy = true;
    private DateTimeOffset? _lastCheckUtc;
    private IReadOnlyList<string> _issues = Array.Empty<string>();

    public bool IsHealthy
    {
        get { lock (_gate) return _isHealthy; }
    }

    public DateTimeOffset? LastCheckUtc
    {
        get { lock (_gate) return _lastCheckUtc; }
    }

    public IReadOnlyList<string> Issues
    {
        get { lock (_gate) return _issues; }
    }

    /// <summary>
    /// Replaces the whole report at once, so a reader never sees issues from one check with the
    /// time of another.
    /// </summary>
    public void Update(DateTimeOffset checkedAtUtc, IReadOnlyList<string> issues)
    {
        lock (_gate)
        {
            _lastCheckUtc = checkedAtUtc;
            _issues = issues.ToArray();
            _isHealthy = _issues.Count == 0;
        }
    }
}
