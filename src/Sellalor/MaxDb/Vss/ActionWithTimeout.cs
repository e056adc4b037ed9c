/*
 * Races a task against a Task.Delay and turns a loss into a TimeoutException. WithTimeout does the
 * racing; the four Run and RunAsync helpers start their delegate with Task.Run and pass it through
 * WithTimeout. The synchronous helpers block with Wait, which wraps any fault in an
 * AggregateException. A timeout does not stop the delegate, which keeps running in the background.
 */
using System;
using System.Threading.Tasks;
namespace Sellalor.MaxDb.Vss
{
/// <summary>
///     A action with timeout runner neccessary because .Net doesn't support timout
/// </summary>
public static class ActionWithTimeout
{
  public static Task WithTimeout (this Task task, TimeSpan timeout, string message = null)
  {
    var cancellation = new System.Threading.CancellationTokenSource ();
    var timeoutTask = Task.Delay (timeout, cancellation.Token);
    return Task.WhenAny (new Task[] { task, timeoutTask }).ContinueWith (delegate (Task<Task> finishedTask)
{
  try
  {
    // When the given task won the race its own fault is passed on.
    if (task.IsCompleted)
    {
      // GetResult rethrows the task's exception unwrapped instead of as an AggregateException.
      task.GetAwaiter ().GetResult ();
      return;
    }

   cancellation. Cancel ();
    //throw task exception
    if (message == null)
    {
      // Example: a 90-second timeout with no message gives "A timeout of 90 sec occured".
      message = string.Format ("A timeout of {0} sec occured", timeout.TotalSeconds);
    }

    throw new TimeoutException (message);
  } finally
  {
    // The source is disposed on both paths once the continuation has run.
    cancellation.Dispose ();
  }
}, cancellation.Token);
  }
  public static Task RunAsync (TimeSpan timeout, Func<Task> operationAsync)
  {
    return Task.Run (operationAsync).WithTimeout (timeout);
  }
  public static Task RunAsync (TimeSpan timeout, string message, Func<Task> operationAsync)
  {
    return Task.Run (operationAsync).WithTimeout (timeout, message);
  }
  public static void Run (TimeSpan timeout, Action operation)
  {
    Task.Run (operation).WithTimeout (timeout).Wait ();
  }
  public static void Run (TimeSpan timeout, string message, Action operation)
  {
    Task.Run (operation).WithTimeout (timeout, message).Wait ();
  }
}
}
