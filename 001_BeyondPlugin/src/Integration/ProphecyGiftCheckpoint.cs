  /*
   * Runs the checkpoint callback only when an unsaved gift exists, the retry time has passed and
   * ready() agrees, then holds off further attempts for two time units.
   */
  using System;

  namespace Beyond.Plugin.Integration;

  internal sealed class ProphecyGiftCheckpoint
  {
      private double _retryAfter;

      internal void Reset() => _retryAfter = 0;
      internal bool Due(double now) => now >= _retryAfter;

      internal bool TryPrepare(double now, bool unsavedGift, Func<bool> ready, Action checkpoint)
      {
          if (!unsavedGift || !Due(now) || !ready()) return false;
          // Set before checkpoint() so that even a throwing callback still delays the next try;
          // with now at 10, Due stays false until 12.
          _retryAfter = now + 2;
          checkpoint();
          return true;
      }
  }
