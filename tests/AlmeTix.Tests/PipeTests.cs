/*
 * Exercises the raw pipe against the shared host. Verify echoes its payload with OK appended, each
 * client gets only its own replies, and messages without a payload or with an unknown command get
 * no reply.
 */
using Xunit;

namespace AlmeTix.Tests
{
    [Collection("App")]
    public class PipeTests
    {
        private readonly AppFixture _app;

        public PipeTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void VerifyAnswersEachClient()
        {
            using PipeClient first = _app.Connect();
            using PipeClient second = _app.Connect();
            // Both clients send before either reads, so each reply must reach the client that
            // asked.
            first.Send("Verify", "one");
            second.Send("Verify", "two");

            Assert.Equal("Verify\u001boneOK", first.Receive());
            Assert.Equal("Verify\u001btwoOK", second.Receive());
        }

        [Fact]
        public void NoPayloadOrUnknownCommandGetsNoReply()
        {
            using PipeClient client = _app.Connect();
            client.Send("Verify");
            client.Send("Unknown", "x");
            client.Send("Verify", "ping");

            // Messages are handled in order, so the first reply is the last message's.
            Assert.Equal("Verify\u001bpingOK", client.Receive());
            // The short wait shows that no late reply comes for the first two messages.
            Assert.Null(client.Receive(500));
        }
    }
}
