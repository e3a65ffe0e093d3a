/*
 * Cancellable waits for image-loading callers, either for a slot in a semaphore or for work that
 * is already running.
 */
namespace Taltelin.App.Services;

/// <summary>Wacht annuleerbaar op een vrije plaats of op lopend laadwerk.</summary>
internal static class ImageLoadWait
{
   internal static async Task<bool> TryEnterAsync(SemaphoreSlim gate, CancellationToken token)
   {
      while (!token.IsCancellationRequested)
      {
         // Polls in 100 ms slices so cancellation is noticed without the throwing token overload.
         // On true the caller owns a slot and must release it.
         if (await gate.WaitAsync(100).ConfigureAwait(false))
         {
            if (!token.IsCancellationRequested) return true;
            // A slot won after cancellation is handed back.
            gate.Release();
            return false;
         }
      }
      return false;
   }

   internal static async Task<bool> UntilCompletedAsync(Task work, CancellationToken token)
   {
      if (token.IsCancellationRequested) return false;
      if (!work.IsCompleted && token.CanBeCanceled)
      {
         var cancellation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
         using var registration = token.Register(static state =>
            ((TaskCompletionSource)state!).TrySetResult(), cancellation);
         // WhenAny neither rethrows the work's failure nor cancels the work. The result only says
         // whether the token was still uncancelled.
         await Task.WhenAny(work, cancellation.Task).ConfigureAwait(false);
      }
      else if (!work.IsCompleted)
      {
         await Task.WhenAny(work).ConfigureAwait(false);
      }
      return !token.IsCancellationRequested;
   }
}
