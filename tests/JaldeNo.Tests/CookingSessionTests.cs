using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class CookingSessionTests
{
    /// <summary>
    /// Three steps: the 90-second Mix step, an untimed Rest and a 2-second Fry, kept short so the
    /// countdown test finishes quickly.
    /// </summary>
    private static Recipe ThreeSteps(string folderPath = "")
    {
        var recipe = RecipeLibraryTests.CreateRecipe(folderPath);
        recipe.Steps.Add(new RecipeStep { Id = 2, Title = "Rest" });
        recipe.Steps.Add(new RecipeStep { Id = 3, Title = "Fry", TimerSeconds = 2 });
        return recipe;
    }

    [Fact]
    public void SessionMovesThroughStepsKeepingCompletionAndTemporaryTimes()
    {
        var recipe = ThreeSteps();
        using var session = new CookingSession(recipe);
        Assert.Equal((0, false, true, true), (session.CurrentStepIndex, session.CanMovePrevious, session.CanMoveNext, session.HasTimer));
        // OriginalTime starts from the first step's saved 90 seconds.
        Assert.Equal(TimeSpan.FromSeconds(90), session.OriginalTime);

        session.SetCurrentStepCompleted(true);
        // A temporary timer changes only the session's time; the step's TimerSeconds stays at 90,
        // as asserted below.
        session.ApplyTemporaryTimer(30);
        session.StartTimer();
        Assert.True(session.IsTimerRunning);
        session.MoveNext();
        Assert.Same(recipe.Steps[1], session.CurrentStep);
        // Moving on stops the running timer, and the untimed Rest step has no timer and its own
        // completion flag.
        Assert.False(session.IsTimerRunning || session.HasTimer || session.IsCurrentStepCompleted);
        session.MoveNext();
        // An extra move at the last step stays on it.
        session.MoveNext();
        Assert.Equal((2, true, false), (session.CurrentStepIndex, session.CanMovePrevious, session.CanMoveNext));
        Assert.Equal(TimeSpan.FromSeconds(2), session.RemainingTime);

        session.MovePrevious();
        session.MovePrevious();
        // An extra move back at the first step stays at index 0.
        session.MovePrevious();
        // Step one kept its completed flag and its 30-second temporary time across the moves.
        Assert.Equal((0, true), (session.CurrentStepIndex, session.IsCurrentStepCompleted));
        Assert.Equal((TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)), (session.OriginalTime, session.RemainingTime));
        Assert.Equal(90, recipe.Steps[0].TimerSeconds);

        session.ApplySavedTimer(45);
        session.PauseOrResumeTimer();
        Assert.True(session.IsTimerRunning);
        session.PauseOrResumeTimer();
        Assert.False(session.IsTimerRunning);
        session.RestartTimer();
        Assert.True(session.IsTimerRunning);
        session.StopTimer();
        // After stopping, the remaining time is the full 45 seconds that were saved.
        Assert.Equal((false, TimeSpan.FromSeconds(45)), (session.IsTimerRunning, session.RemainingTime));

        // A recipe without steps gives no current step and no timer, and does not throw.
        using var empty = new CookingSession(new Recipe());
        Assert.False(empty.HasSteps || empty.HasTimer || empty.CurrentStep is not null);
    }

    [Fact]
    public void CountdownTicksOnTheSessionContextThenCompletesTheStep()
    {
        // The session is created inside this context, so the test can see which context the timer
        // events are raised on.
        var context = new ThreadPoolContext();
        using var session = context.Create(ThreeSteps());
        session.MoveNext();
        session.MoveNext();
        var ticks = new List<(TimeSpan, SynchronizationContext?)>();
        using var completed = new ManualResetEventSlim();
        session.TimerTicked += (_, _) => ticks.Add((session.RemainingTime, SynchronizationContext.Current));
        session.TimerCompleted += (_, _) => completed.Set();

        session.StartTimer();

        Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
        // The 2-second step ticks once per second, at 1 and then at 0, both on the session's
        // context.
        Assert.Equal([(TimeSpan.FromSeconds(1), context), (TimeSpan.Zero, context)], ticks);
        // Reaching zero marks the step done and stops the timer.
        Assert.True(session.IsCurrentStepCompleted);
        Assert.False(session.IsTimerRunning);
    }

    [Fact]
    public async Task QuickUpdateSavesTheCookingTimerOrNothingWhenTheUpdateThrows()
    {
        using var folder = new TestFolder();
        var recipe = ThreeSteps(folder.Combine("pancakes"));
        new RecipeService().SaveRecipe(recipe);
        var path = folder.Combine("pancakes", "recipe.json");
        // This in-memory change must not reach the file: the update runs on a freshly loaded copy,
        // so the saved servings stay 2.
        recipe.Servings = 6;
        var service = new RecipeQuickUpdateService();

        // The cooking window's update: find the step by Id in the fresh copy and set its timer.
        await service.SaveUpdatedCopyAsync(recipe, updated =>
            (updated.Steps.FirstOrDefault(step => step.Id == 3) ?? throw new InvalidDataException()).TimerSeconds = 150);

        var saved = new RecipeService().LoadRecipe(path);
        Assert.Equal((150, 2), (saved.Steps[2].TimerSeconds, saved.Servings));
        var before = File.ReadAllText(path);
        // An update that throws must leave the file exactly as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.SaveUpdatedCopyAsync(recipe, _ => throw new InvalidDataException()));
        Assert.Equal(before, File.ReadAllText(path));
    }

    /// <summary>
    /// Runs posted work on the thread pool with itself as the current context, as a UI
    /// dispatcher runs it on the UI thread.
    /// </summary>
    private sealed class ThreadPoolContext : SynchronizationContext
    {
        public CookingSession Create(Recipe recipe)
        {
            // The caller's context is put back, so only the session's constructor sees this one.
            var previous = Current;
            SetSynchronizationContext(this);
            try { return new CookingSession(recipe); }
            finally { SetSynchronizationContext(previous); }
        }

        public override void Post(SendOrPostCallback callback, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            // This is set on every pool thread so that callbacks see this context as Current.
            SetSynchronizationContext(this);
            callback(state);
        });
    }
}
