using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// The state of cooking mode: the current step, which steps are done and the current step's
/// countdown. Timer events are raised on the SynchronizationContext the session was created on
/// (the UI thread in the program), so handlers may touch controls; without a context they run on
/// a timer thread.
/// </summary>
public sealed class CookingSession : IDisposable
{
    private static readonly TimeSpan OneSecond = TimeSpan.FromSeconds(1);
    private readonly Recipe _recipe;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly HashSet<int> _completedSteps = [];
    /// <summary>
    /// Times set only for this cooking, by step index; they win over the step's TimerSeconds.
    /// </summary>
    private readonly Dictionary<int, int> _temporaryTimes = [];
    private Timer? _timer;
    /// <summary>
    /// Bumped whenever the countdown stops or restarts, so a tick already queued on the context
    /// for an older countdown does nothing.
    /// </summary>
    private int _countdownVersion;

    public CookingSession(Recipe recipe)
    {
        _recipe = recipe;
        LoadStepTime();
    }

    public event EventHandler? TimerTicked;
    public event EventHandler? TimerCompleted;

    public bool HasSteps => _recipe.Steps.Count > 0;
    public int CurrentStepIndex { get; private set; }
    public RecipeStep? CurrentStep => HasSteps ? _recipe.Steps[CurrentStepIndex] : null;
    public bool CanMovePrevious => CurrentStepIndex > 0;
    public bool CanMoveNext => CurrentStepIndex < _recipe.Steps.Count - 1;
    public bool IsCurrentStepCompleted => _completedSteps.Contains(CurrentStepIndex);
    public TimeSpan OriginalTime { get; private set; }
    public TimeSpan RemainingTime { get; private set; }
    public bool HasTimer => HasSteps && OriginalTime > TimeSpan.Zero;
    public bool IsTimerRunning => _timer is not null;

    public void SetCurrentStepCompleted(bool completed)
    {
        if (completed)
            _completedSteps.Add(CurrentStepIndex);
        else
            _completedSteps.Remove(CurrentStepIndex);
    }

    public void MovePrevious()
    {
        if (!CanMovePrevious)
            return;
        CurrentStepIndex--;
        LoadStepTime();
    }

    public void MoveNext()
    {
        if (!CanMoveNext)
            return;
        CurrentStepIndex++;
        LoadStepTime();
    }

    /// <summary>
    /// Sets the current step's time for this cooking only; it stays when the user comes back to
    /// the step.
    /// </summary>
    public void ApplyTemporaryTimer(int totalSeconds)
    {
        _temporaryTimes[CurrentStepIndex] = totalSeconds;
        LoadStepTime();
    }

    /// <summary>
    /// The saved time is now the step's own, so it replaces any temporary one.
    /// </summary>
    public void ApplySavedTimer(int totalSeconds)
    {
        _temporaryTimes.Remove(CurrentStepIndex);
        LoadStepTime(totalSeconds);
    }

    /// <summary>
    /// A countdown that already reached zero starts again from the original time.
    /// </summary>
    public void StartTimer()
    {
        if (!HasTimer || IsTimerRunning)
            return;
        if (RemainingTime <= TimeSpan.Zero)
            RemainingTime = OriginalTime;
        StartCountdown();
    }

    public void PauseOrResumeTimer()
    {
        if (IsTimerRunning)
            StopCountdown();
        else
            StartTimer();
    }

    public void StopTimer()
    {
        StopCountdown();
        RemainingTime = OriginalTime;
    }

    public void RestartTimer()
    {
        StopTimer();
        StartTimer();
    }

    public void Dispose() => StopCountdown();

    /// <summary>
    /// Stops the countdown and loads the current step's time: the given one, the temporary one or
    /// the step's TimerSeconds.
    /// </summary>
    private void LoadStepTime(int? totalSeconds = null)
    {
        StopCountdown();
        var seconds = totalSeconds
            ?? (_temporaryTimes.TryGetValue(CurrentStepIndex, out var temporary) ? temporary : CurrentStep?.TimerSeconds ?? 0);
        OriginalTime = RemainingTime = TimeSpan.FromSeconds(Math.Max(seconds, 0));
    }

    private void StartCountdown()
    {
        StopCountdown();
        var version = _countdownVersion;
        _timer = new Timer(_ => OnContext(() => Tick(version)), null, OneSecond, OneSecond);
    }

    private void StopCountdown()
    {
        _countdownVersion++;
        _timer?.Dispose();
        _timer = null;
    }

    private void OnContext(Action action)
    {
        if (_context is null)
            action();
        else
            _context.Post(_ => action(), null);
    }

    private void Tick(int version)
    {
        if (version != _countdownVersion)
            return;

        RemainingTime -= OneSecond;
        if (RemainingTime > TimeSpan.Zero)
        {
            TimerTicked?.Invoke(this, EventArgs.Empty);
            return;
        }

        StopCountdown();
        RemainingTime = TimeSpan.Zero;
        _completedSteps.Add(CurrentStepIndex);
        TimerTicked?.Invoke(this, EventArgs.Empty);
        TimerCompleted?.Invoke(this, EventArgs.Empty);
    }
}
