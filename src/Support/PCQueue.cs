/*
 * Runs a consumer on one background thread, in the order the items were enqueued. TryEnqueue is
 * the producer side, and Dispose stops both adding and the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Producer/consumer queue: one worker thread hands the items to the consumer in order.
  /// </summary>

  public class PCQueue<T> : IDisposable
  {
    public Action<string> onConsole = null; //* internal event

    private readonly BlockingCollection<T> cItems = new BlockingCollection<T>();
    private readonly CancellationTokenSource cStop = new CancellationTokenSource();
    private readonly Action<T> cConsumer;

    public PCQueue(Action<T> consumer)
    {
      cConsumer = consumer;
      // A background thread does not keep the process alive once other threads end.
      new Thread(work) { IsBackground = true, Name = "PCQueue" }.Start();
    }

    public bool TryEnqueue(T item) //* false once disposed
    {
      try
      {
        return cItems.TryAdd(item);
      }
      catch (InvalidOperationException) { return false; }
    }

    public void Dispose()
    {
      // After CompleteAdding, TryAdd throws InvalidOperationException, which TryEnqueue turns into
      // false. Cancel ends the worker at once, so items still queued are dropped.
      cItems.CompleteAdding();
      cStop.Cancel();
    }

    private void work()
    {
      try
      {
        foreach (T b in cItems.GetConsumingEnumerable(cStop.Token))
        {
          try
          {
            // A throwing consumer is only reported, and the loop goes on with the next item.
            cConsumer(b);
          }
          catch (Exception e) { onConsole?.Invoke("PCQueue consumer: " + e.Message); }
        }
      }
      catch (OperationCanceledException) { }
    }
  }
}
