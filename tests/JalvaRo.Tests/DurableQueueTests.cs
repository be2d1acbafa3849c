/*
 * Checks the durable queue both through clients given a queue directory and through DiskStorage
 * directly. Each test runs in its own temp directory, which is removed on Dispose. FlipEncryption
 * is its own inverse, since flipping twice restores each byte, so Decrypt reuses Encrypt.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRo.Model;
using JalvaRo.Storage;
using Xunit;

namespace JalvaRo.Tests
{
    public class DurableQueueTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly string _directory = Directory.CreateTempSubdirectory("jalvaro-").FullName;

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Flips every bit, so that no stored text stays readable.
        /// </summary>
        private class FlipEncryption : IStorageEncryption
        {
            /// <summary>
            /// For example, 0x41 becomes 0xBE.
            /// </summary>
            public byte[] Encrypt(byte[] data) => data.Select(b => (byte)~b).ToArray();

            public byte[] Decrypt(byte[] data) => Encrypt(data);
        }

        private static Track MakeTrack(string name) => new Track(null, name);

        [Fact]
        public void UnsentEventsReachTheServiceThroughTheNextClient()
        {
            var builder = _server.Builder().SetDurableQueueDirectoryName(_directory).SetDurableQueueEncryption(new FlipEncryption());
            using (var client = _server.NewClient(builder))
            {
                // The client is disposed without Flush, so the event is left in the file. Its
                // bytes are flipped, so its name can't be found in the file.
                client.Track("Unsent Report");
            }
            var file = Assert.Single(Directory.GetFiles(_directory));
            Assert.DoesNotContain("Unsent Report", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
            Assert.Empty(_server.Messages());

            using (_server.NewClient(builder))
            {
                // The next client with the same directory sends the leftover event and deletes the
                // file.
                Assert.True(TestServer.WaitFor(() => _server.Messages("custom").Count == 1 && !File.Exists(file)));
            }
            Assert.Equal("Unsent Report", (string)_server.Messages("custom")[0]["payload"]["customEventName"]);
            // The osInfo of the replayed event carries this machine's processor count.
            Assert.Equal(Environment.ProcessorCount, (int)_server.Messages("custom")[0]["osInfo"]["processorCount"]);
        }

        [Fact]
        public void FileHeldByALiveClientIsLeftAlone()
        {
            var builder = _server.Builder().SetDurableQueueDirectoryName(_directory);
            using var first = _server.NewClient(builder);
            first.Track("Pending");
            // The first client holds its file exclusively, so the second works in a file of its
            // own and can't send Pending.
            using (_server.NewClient(builder))
            {
                Thread.Sleep(1000);
            }
            Assert.Empty(_server.Messages());
            Assert.Equal(2, Directory.GetFiles(_directory).Length);
            Assert.True(first.HasPendingEvents());
        }

        [Fact]
        public void StoreKeepsItsLimitAndReplaysAfterRemoval()
        {
            var path = Path.Combine(_directory, "landaro_cache_test");
            using (var store = new DiskStorage(3, path, new FlipEncryption()))
            {
                foreach (var name in new[] { "A", "B", "C", "D" })
                {
                    store.Add(MakeTrack(name));
                }
                // Limit 3 dropped A on the fourth Add.
                Assert.Equal(new[] { "B", "C", "D" }, store.Peek(10).Select(a => (string)a.EventPayload["customEventName"]));
                store.Remove(1);
            }
            using (var store = new DiskStorage(3, path, new FlipEncryption()))
            {
                // Replaying the enqueue and dequeue records rebuilds C, D, and removing them both
                // truncates the file to 0 bytes.
                Assert.Equal(new[] { "C", "D" }, store.Peek(10).Select(a => (string)a.EventPayload["customEventName"]));
                Assert.Equal("custom", store.Peek(1)[0].Type);
                store.Remove(2);
            }
            Assert.Equal(0, new FileInfo(path).Length);
        }

        [Fact]
        public void RecordCutShortIsDroppedOnReplay()
        {
            var path = Path.Combine(_directory, "landaro_cache_test");
            using (var store = new DiskStorage(10, path, new FlipEncryption()))
            {
                store.Add(MakeTrack("Kept"));
                store.Add(MakeTrack("Cut"));
            }
            using (var file = File.OpenWrite(path))
            {
                // Cutting 5 bytes leaves Cut's data short. Replay drops it and trims the file, so
                // After is appended straight after Kept.
                file.SetLength(file.Length - 5);
            }
            using (var store = new DiskStorage(10, path, new FlipEncryption()))
            {
                store.Add(MakeTrack("After"));
                Assert.Equal(new[] { "Kept", "After" }, store.Peek(10).Select(a => (string)a.EventPayload["customEventName"]));
            }
        }
    }
}
