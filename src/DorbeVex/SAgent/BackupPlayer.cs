/*
 * Pause, resume and cancel control for a running backup, where callers of IsCanceled block while
 * paused until Resume or Cancel releases them.
 */
namespace DorbeVex.SAgent
{
  using System;
  using System.Threading;
  using SOS.Client.Core;

  public class BackupPlayer : ICancelation, IBackupPlayer
  {
    private bool canceled;
    private readonly ManualResetEvent runEvent = new ManualResetEvent(true);

    public BackupPlayer()
    {
    }

    public event EventHandler CancelRequested;
    
    public bool IsCanceled()
    {
      // WaitOne without a timeout blocks while paused and then returns true, so the result is just
      // the cancel flag.
      return this.runEvent.WaitOne() && this.canceled;
    }

    public void Resume()
    {
      this.canceled = false;
      this.runEvent.Set();
    }

    public void Pause()
    {
      this.canceled = false;
      this.runEvent.Reset();
    }

    public void Cancel()
    {
      this.canceled = true;
      this.runEvent.Set();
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
