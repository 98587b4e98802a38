/*
 * An exception that carries the service's error message when a timeline page fails to load.
 */
using System;

namespace Twixplorer {
  public class TwitterTimelineException : Exception {
    public TwitterTimelineException(string message)
      : base(message) { }
  }
}
