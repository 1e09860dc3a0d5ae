using System;
using System.Reactive.Linq;

namespace SharedUi.Utils;

/// <summary>
/// Utility class with Reactive commands shortcuts.
/// </summary>
public static class CanExecute
{
    private const int CanExecuteEvalIntervalMs = 500;

    /// <summary>
    /// Returns an observable evaluating the predicate and updating the boolean value when changes occur (using a default interval of 500ms)
    /// </summary>
    /// <param name="predicate">The predicate evaluating if the command can be executed or not. The parameter passed represents the current number of iterations we've got since the subscription.</param>
    /// <returns>An observable corresponding to the evaluation of the predicate</returns>
    public static IObservable<bool> When(Func<object?, bool> predicate)
    {
        // The first evaluation comes only after one interval has elapsed, so subscribers see no
        // value for the first 500 ms.
        return Observable
            .Interval(TimeSpan.FromMilliseconds(CanExecuteEvalIntervalMs))
            .Select(p => predicate(p))
            .DistinctUntilChanged();
    }

    /// <summary>
    /// Returns an observable evaluating the predicate and updating the boolean value when changes occur.
    /// </summary>
    /// <param name="predicate">The predicate evaluating if the command can be executed or not. The parameter passed represents the current number of iterations we've got since the subscription.</param>
    /// <param name="watchIntervalMs">The refresh interval in milliseconds</param>
    /// <returns>An observable corresponding to the evaluation of the predicate</returns>
    public static IObservable<bool> When(Func<object?, bool> predicate, int watchIntervalMs)
    {
        // Observable.Interval rejects a negative period, so a negative watchIntervalMs fails when
        // the interval is created.
        return Observable
            .Interval(TimeSpan.FromMilliseconds(watchIntervalMs))
            .Select(p => predicate(p))
            .DistinctUntilChanged();
    }
}
