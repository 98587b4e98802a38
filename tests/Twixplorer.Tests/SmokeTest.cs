using Xunit;
namespace Twixplorer.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void MentionsOfTheSampleAccountArrive()
        {
            TestEnvironment.Initialize();
            var account = TestEnvironment.NewAccount();
            var timeline = new MentionsTimeline(account);
            var got = new System.Collections.Generic.List<TweetWrapper>();
            timeline.StatusReceived += (s, e) => { lock (got) got.AddRange(e.Tweets); };
            timeline.Start();
            Assert.True(TestEnvironment.WaitUntil(() => { lock (got) return got.Count > 0; }));
            timeline.Dispose();
        }
    }
}
