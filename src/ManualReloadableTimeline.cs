/*
 * Runs a timeline whose start and reloads happen on background threads. Start runs StartLogic and
 * then one Reload. Each Reload runs the subclass's ReloadLogic on its own thread, and at most one
 * such thread runs at a time. Stop aborts any running reload before the base class aborts the
 * start thread and runs StopLogic. Exceptions from either thread are shown as error balloons and
 * are not rethrown.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Twixplorer
{
    public abstract class ManualReloadableTimeline : Timeline
    {
        private Thread reloadThread;

        public ManualReloadableTimeline(Account account)
            : base(account)
        {
        }

        public sealed override void Start()
        {
            // This assigns the base class's startThread field, so the base Stop can still abort
            // this thread.
            startThread = new Thread(() =>
            {
                try
                {
                    this.StartLogic();
                    // The first fill happens right after StartLogic, on the same background
                    // thread.
                    this.Reload();
                }
                catch (Exception ex)
                {
                    MessageBalloon.ShowErrorBalloon(account, "タイムライン取得でエラーが発生しました", ex);
                }
            });
            this.startThread.Start();
        }

        /// <summary>
        /// Synchronized takes a lock on this instance, so the alive check and the thread creation
        /// cannot interleave between callers. A call that arrives while a reload is running returns
        /// at once and is not queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public sealed override void Reload()
        {
            if (reloadThread != null && reloadThread.IsAlive)
                return;

            this.reloadThread = new Thread(() =>
            {
                // ThreadAbortException is excluded from the catch filter, so an abort from Stop
                // does not pop up an error balloon.
                try
                {
                    ReloadLogic();
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    MessageBalloon.ShowErrorBalloon(account, "タイムライン取得でエラーが発生しました", ex);
                }
            });
            this.reloadThread.Start();
        }

        protected virtual void ReloadLogic() { }

        public sealed override void Stop()
        {
            // The reload thread is aborted first. base.Stop then aborts the start thread and calls
            // StopLogic.
            if (reloadThread != null && reloadThread.IsAlive)
                reloadThread.Abort();

            base.Stop();
        }
    }
}
