/*
 * Base for timelines fed by a live Twitterizer stream. Start always runs three overridable steps
 * in order: preload, build the stream, start it. Stop ends that stream. The error callback decides
 * whether a stopped stream is only reported or is restarted after a pause. The other callbacks do
 * nothing here and are overridden by subclasses that need them.
 */
using System;
using System.Threading;
using Twitterizer;
using Twitterizer.Streaming;

namespace Twixplorer {
  public abstract class StreamingTimeline : Timeline {
    private TwitterStream stream;

    public StreamingTimeline(Account account)
      : base(account) {
    }

    /// <summary>
    /// The order is sealed, so a subclass can rely on PreLoad finishing before its stream is built
    /// and started.
    /// </summary>
    protected override sealed void StartLogic() {
      PreLoad();
      stream = InitializeStream();
      StartStream(stream);
    }

    protected virtual void PreLoad() { }
    protected virtual TwitterStream InitializeStream() { return null; }
    protected virtual void StartStream(TwitterStream stream) { }
		/// <summary>
		/// If InitializeStream returned null, stopping does nothing.
		/// </summary>
		protected override sealed void StopLogic() {
			if (stream != null) {
        stream.EndStream();
      }
    }

    protected virtual void FriendCallback(TwitterIdCollection collection) { }
    protected virtual void StreamErrorCallback(StopReasons reason) {
      // Reasons in the first group only show a balloon, and the stream stays stopped. Reasons not
      // listed in either group do nothing.
      switch (reason) {
        case StopReasons.NoConnection:
        case StopReasons.RateExceeded:
        case StopReasons.HttpError:
        case StopReasons.Stall:
        case StopReasons.FriendListUnavailable:
        case StopReasons.Exception:
					MessageBalloon.ShowErrorBalloon(account, string.Format("エラーによりストリームが停止しました。\r\n{0}", reason.ToString()));
					break;
        case StopReasons.Ok:
        case StopReasons.ConnectionClosed:
        case StopReasons.StallWarning:
        case StopReasons.SockException:
        case StopReasons.StreamExpired:
        case StopReasons.TwitterDown:
          MessageBalloon.ShowErrorBalloon(account, string.Format("エラーによりストリームが停止しました。10秒後に再接続します。\r\n{0}", reason.ToString()));
          // The ten-second wait blocks the thread that raised the callback. Then the same stream
          // object is started again through StartStream.
          Thread.Sleep(TimeSpan.FromSeconds(10));
          StartStream(stream);
          break;
      }
    }
    protected virtual void StatusCreateCallback(TwitterStatus status) { }
    protected virtual void StatusDeletedCallback(TwitterStreamDeletedEvent deleted) { }
    protected virtual void DirectMessageCreateCallback(TwitterDirectMessage directMessage) { }
    protected virtual void DirectMessageDeletedCallback(TwitterStreamDeletedEvent deleted) { }
    protected virtual void EventCallback(TwitterStreamEvent streamEvent) { }
  }
}
