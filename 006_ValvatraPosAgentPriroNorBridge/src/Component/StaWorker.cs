using System.Collections.Concurrent;

namespace Valvatra.Pos.Agent.PriroNorBridge.Component;

/// <summary>
/// Worker single-thread apartment: la cola serializa las operaciones y las ejecuta
/// en orden en un único hilo STA.
/// </summary>
internal sealed class StaWorker : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public StaWorker()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "PriroNor STA",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> work)
    {
        // Continuations run off the STA thread, so awaiting code never holds up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try
            {
                // Exceptions go to the task. An uncaught one would end the only worker thread and
                // stall every later call.
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // Actions run one at a time, so a hung call blocks every operation queued behind it.
            action();
        }
    }

    public void Dispose()
    {
        // After this, InvokeAsync fails because Add throws InvalidOperationException.
        _queue.CompleteAdding();
        // No se espera a que termine el hilo: es de fondo y muere con el proceso.
    }
}
