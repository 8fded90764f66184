/*
 * Checks the log-request path over the broker. ReaderSyncConfiguration starts consuming and the
 * Hub publishes requests. A message with MessageType 2 is answered on the log-puller queue with a
 * LogPullerModel that carries the object ID and the zipped logs as hex text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using SyncDB.model;
using Xunit;

namespace SyncDB.Tests
{
    public class LogPullerTests
    {
        private static LogPullerModel Answer(Hub hub, Parts parts)
        {
            var reply = hub.Receive(parts.cm.MQ_LOGPULLER_QUEUE_NAME);
            Assert.NotNull(reply);
            return JsonConvert.DeserializeObject<LogPullerModel>(reply);
        }

        [Fact]
        public void LogRequestIsAnsweredWithZippedLogs()
        {
            using (var parts = new Parts(Helpers.Config()))
            using (var hub = new Hub(parts.cm))
            {
                parts.sDB.ReaderSyncConfiguration();
                hub.SendToSyncDB("{\"MessageType\":2,\"ProductName\":\"SyncDB\",\"ObjectID\":42}");

                var model = Answer(hub, parts);
                Assert.Equal(42, model.ElementObjID);
                Assert.Equal("SyncDB", model.ModuleName);
                // BinContent holds two hex digits per byte, so "0A1F" decodes to the bytes 0x0A
                // and 0x1F.
                var zip = Enumerable.Range(0, model.BinContent.Length / 2)
                    .Select(i => Convert.ToByte(model.BinContent.Substring(i * 2, 2), 16)).ToArray();
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    Assert.Contains(archive.Entries, e => e.Name == Path.GetFileName(Helpers.TodayLog()));
                }
            }
        }

        [Fact]
        public void OtherMessagesSendNothingAndConsumerGoesOn()
        {
            using (var parts = new Parts(Helpers.Config()))
            using (var hub = new Hub(parts.cm))
            {
                parts.sDB.ReaderSyncConfiguration();
                // Type 1 messages and text that is not JSON get no reply, but the type 2 message
                // after them still does. So a bad message neither stops the consumer nor adds a
                // reply, and it is logged as a ReaderSyncConfiguration-Exception.
                hub.SendToSyncDB("{\"MessageType\":1,\"ProductName\":\"SyncDB\",\"ObjectID\":1}");
                hub.SendToSyncDB("not json");
                hub.SendToSyncDB("{\"MessageType\":2,\"ProductName\":\"SyncDB\",\"ObjectID\":7}");

                Assert.Equal(7, Answer(hub, parts).ElementObjID);
                Assert.Null(hub.Receive(parts.cm.MQ_LOGPULLER_QUEUE_NAME, 500));
                Assert.Contains("ReaderSyncConfiguration-Exception", File.ReadAllText(Helpers.TodayLog()));
            }
        }
    }
}
