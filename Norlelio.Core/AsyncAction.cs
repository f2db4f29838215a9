namespace Norlelio.Core;

/// <summary>
/// Запуск асинхронного действия с защитой от повторного входа: пока идёт запуск,
/// новые запуски игнорируются. Исключения передаются в обработчик, а не
/// выходят наружу из async void.
/// </summary>
public sealed class AsyncAction
{
    private readonly Func<Task> _run;
    private readonly Action<Exception> _onError;
    private bool _running;

    public AsyncAction(Func<Task> run, Action<Exception> onError)
    {
        _run = run;
        _onError = onError;
    }

    public bool IsRunning => _running;

    /// <summary>
    /// Because this is async void, _onError is the only way out for failures. An exception thrown
    /// by _onError itself goes to the synchronization context.
    /// </summary>
    public async void Run()
    {
        if (_running)
        {
            return;
        }

        // Set before the first await, so a Run during the awaited work returns at once instead of
        // starting a second run.
        _running = true;
        try
        {
            await _run();
        }
        catch (Exception ex)
        {
            _onError(ex);
        }
        finally
        {
            // Cleared in finally, so a failed run does not block later runs.
            _running = false;
        }
    }
}

/// <summary>
/// <see cref="AsyncAction"/> с аргументом.
/// </summary>
public sealed class AsyncAction<T>
{
    private readonly Func<T, Task> _run;
    private readonly Action<Exception> _onError;
    private bool _running;

    public AsyncAction(Func<T, Task> run, Action<Exception> onError)
    {
        _run = run;
        _onError = onError;
    }

    public bool IsRunning => _running;

    /// <summary>
    /// An ignored call drops its argument; the value is not queued.
    /// </summary>
    public async void Run(T value)
    {
        if (_running)
        {
            return;
        }

        _running = true;
        try
        {
            await _run(value);
        }
        catch (Exception ex)
        {
            _onError(ex);
        }
        finally
        {
            _running = false;
        }
    }
}
