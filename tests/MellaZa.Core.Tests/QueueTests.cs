/*
 * Tests for the named message queue: sending, listing queue names by prefix and suffix, and a
 * receive that takes each message only once. Failures come back as false or an empty string, never
 * as an exception.
 */
using MellaZa.ServiceBus;

namespace MellaZa.Tests
{
    public class QueueTests
    {
        [Fact]
        public async Task A_message_is_sent_listed_and_received_once()
        {
            var queue = new Queue(TimeSpan.FromMinutes(5));
            string name = Unique.Name("jobs-").ToLowerInvariant();
            Assert.True(await queue.EnqueueAsync(name, "{\"job\":1}"));
            // A second queue whose name extends the first, so the prefix listing below returns
            // both.
            Assert.True(await queue.EnqueueAsync(name + "-x", "other"));

            Assert.Equal(new[] { name, name + "-x" }, await queue.ListQueuesAsync(name));
            // The second argument narrows the prefix match to names that also end with "-x".
            Assert.Equal(new[] { name + "-x" }, await queue.ListQueuesAsync(name, "-x"));
            Assert.Contains(name, await queue.ListQueuesAsync());

            Assert.Equal("{\"job\":1}", await queue.DequeueAsync(name));
            // The message was taken by the first receive, so the second one finds nothing and
            // returns empty.
            Assert.Equal("", await queue.DequeueAsync(name));
        }

        [Fact]
        public async Task An_empty_queue_name_or_a_missing_queue_gives_false_or_empty()
        {
            var queue = new Queue();
            Assert.False(await queue.EnqueueAsync("", "data"));
            Assert.Equal("", await queue.DequeueAsync(""));
            Assert.Equal("", await queue.DequeueAsync(Unique.Name("none-").ToLowerInvariant()));
        }
    }
}
