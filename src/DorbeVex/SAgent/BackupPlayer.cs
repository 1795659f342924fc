/*
 * Provides pause, resume and cancel control over a ManualResetEvent that starts signaled.
 * IsCanceled blocks callers while paused and returns true only after Cancel.
 */
namespace DorbeVex.SAgent
{
  using System;
  using System.Threading;
  using SOS.Client.Core;

  public class BackupPlayer : ICancelation, IBackupPlayer
  {
    private bool canceled;
    private readonly ManualResetEvent @event = new ManualResetEvent(true);

    public BackupPlayer()
    {
    }

    public event EventHandler CancelRequested;
    
    public bool IsCanceled()
    {
      var isCanceled = this.@event.WaitOne();
      return isCanceled && this.canceled;
    }

    public void Resume()
    {
      this.canceled = false;
      this.@event.Set();
    }

    public void Pause()
    {
      this.canceled = false;
      this.@event.Reset();
    }

    public void Cancel()
    {
      this.canceled = true;
      // Signaling wakes threads blocked in IsCanceled so they can see the cancel.
      this.@event.Set();
      this.OnCancelRequested();
    }

    protected virtual void OnCancelRequested()
    {
      var eventHandler = this.CancelRequested;
      if (eventHandler != null)
        eventHandler(this, EventArgs.Empty);
    }
  }
}
