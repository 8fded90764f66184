/*
 * Runs end-to-end passes of SyncDB.GetElementsToSync against a Repository. Each test sets up the
 * model repository and its source rows, builds a licensed Service from it and runs one or more
 * passes. It then checks the output, either a CSV file or Element messages drained from the
 * integration queue, and whether the element's Last read at was stamped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SyncDB.model;
using Xunit;

namespace SyncDB.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Cut to the hour because a successful pass stamps Last read at on the hour. Hour and
        /// Yesterday use the same dd/MM/yyyy HH:mm:ss form as that property.
        /// </summary>
        private static readonly DateTime Now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
        private static readonly string Hour = Now.ToString("dd/MM/yyyy HH:mm:ss");
        private static readonly string Yesterday = Now.AddDays(-1).ToString("dd/MM/yyyy HH:mm:ss");

        private static List<Element> Published(Hub hub, Parts parts)
        {
            var elements = new List<Element>();
            string message;
            // Drains the integration queue and stops at the first 500 ms that brings no message.
            // Elements keep the order in which they were published.
            while ((message = hub.Receive(parts.cm.MQ_INTEGRATION_QUEUE_NAME, 500)) != null)
                elements.Add(JsonConvert.DeserializeObject<Element>(message));
            return elements;
        }

        [Fact]
        public void SyncWritesCsvAndStampsLastRead()
        {
            // Due two hours ago, in an hour that was missed: the pass catches it up.
            var repository = new Repository("SELECT code, title FROM items ORDER BY code",
                "Last read at=" + Now.AddHours(-3).ToString("dd/MM/yyyy HH:mm:ss"));
            repository.Attribute("code", "Name");
            repository.Tag("title", "Title", "Is primary key=True");
            // A folder per repository name keeps each run's CSV files apart.
            var folder = Path.Combine(Helpers.Dir, "csv", repository.Name);
            Directory.CreateDirectory(folder);

            using (var parts = repository.Service("OPERATION_MODE=CSV", "CSV_GENERATION_FOLDER=" + folder))
                parts.sDB.GetElementsToSync(parts.dbm);

            // One semicolon-separated row per source row, under a header. Type and Stereotype come
            // from the element's Object Type and Stereotype properties.
            Assert.Equal(new[] { "Name;Type;Stereotype;Title", "A1;Class;Prof::Item;First", "B2;Class;Prof::Item;Second" },
                File.ReadAllLines(Path.Combine(folder, "Item1.csv")));
            Assert.Equal(Hour, repository.LastReadAt());
        }

        [Fact]
        public void SyncPublishesElementsToHub()
        {
            var repository = new Repository("SELECT code, title, area, zone FROM items ORDER BY code");
            // An element read before it (the stand-in reads rows in rowid order) with a bad start
            // time is passed over, not the whole pass.
            var broken = repository.Add("Broken", "Database Sync", 0, "Is active=True", "Read data only after=25:00",
                "Synchronize every=1", "Synchronize units=Hours", "Last read at=");
            // Setting rowid to 0 puts the broken element first in read order.
            Tds.Execute(repository.Name, "UPDATE t_object SET rowid = 0 WHERE Object_ID = @p0", broken);
            // The zone folder at level 2 is mapped before the area folder at level 1, yet
            // PackageURL lists North before Z1. So folders are ordered by level, not by the order
            // they were mapped in.
            repository.Tag("zone", "Zone", "Defines hierarchical folder at level=2");
            repository.Attribute("code", "Name", "Is primary key=True");
            repository.Attribute("area", "Alias", "Defines hierarchical folder at level=1");
            repository.Tag("title", "Title", "Is primary key=True");

            List<Element> elements;
            using (var parts = repository.Service())
            using (var hub = new Hub(parts.cm))
            {
                parts.sDB.GetElementsToSync(parts.dbm);
                elements = Published(hub, parts);
            }

            Assert.Equal(new[] { "A1", "B2" }, elements.Select(e => e.Name));
            Assert.Equal(new[] { "North", "South" }, elements.Select(e => e.Alias));
            Assert.True(elements[0].NameIsKey);
            Assert.Equal(new[] { "Title" }, elements[0].TagValuesKey);
            Assert.Equal("First", elements[0].TagValues.Single(t => t.Tag == "Title").Value);
            Assert.Equal(new[] { "North", "Z1" }, elements[0].PackageURL);
            // PackageGUID is the element's Main package value.
            Assert.Equal("{PKG}", elements[0].PackageGUID);
            Assert.Equal(Hour, repository.LastReadAt());
        }

        [Fact]
        public void TagValuesAreConverted()
        {
            var repository = new Repository("SELECT code, price, born FROM items ORDER BY code");
            repository.Attribute("code", "Name", "Prefix=#", "Suffix=!");
            // Price reads "7,25" with the column's ',' separator, writes it with the tag's '.' and
            // wraps it in the prefix and suffix, giving "$7.25 EUR".
            repository.Tag("price", "Price", "Column:Decimal separator=,", "Decimal separator=.", "Prefix=$", "Suffix= EUR");
            // The column is read as a Date and written in the tag's yyyy/MM/dd form.
            repository.Tag("born", "Born", "Column:Data type=Date", "Date format=yyyy/MM/dd");
            // With Store in notes set, the prefixed value goes to Notes and Value stays null.
            repository.Tag("code", "Code", "Store in notes=True", "Prefix=<", "Suffix=>");

            List<Element> elements;
            using (var parts = repository.Service())
            using (var hub = new Hub(parts.cm))
            {
                parts.sDB.GetElementsToSync(parts.dbm);
                elements = Published(hub, parts);
            }

            // Under ORDER BY code, elements[1] is B2, the second row.
            var tags = elements[1].TagValues.ToDictionary(t => t.Tag);
            Assert.Equal("#B2!", elements[1].Name);
            Assert.Equal("$7.25 EUR", tags["Price"].Value);
            Assert.Equal("2024/12/31", tags["Born"].Value);
            Assert.Null(tags["Code"].Value);
            Assert.Equal("<B2>", tags["Code"].Notes);
        }

        /// <summary>
        /// Each case stops the element before anything is published: it is not due, a mapped column
        /// is missing from the query, two folders share one level, the query fails, or the machine
        /// is unlicensed. Each case writes its own log line.
        /// </summary>
        [Theory]
        [InlineData("not due")]
        [InlineData("unknown column")]
        [InlineData("folder level twice")]
        [InlineData("failing query")]
        [InlineData("unlicensed")]
        public void ElementThatCannotSyncSendsAndStampsNothing(string fault)
        {
            // Not due: read yesterday at this hour, to be read again in three days.
            var repository = new Repository(fault == "failing query" ? "SELECT code FROM missing_table" : "SELECT code, area FROM items",
                fault == "not due" ? new[] { "Last read at=" + Yesterday, "Synchronize units=Days", "Synchronize every=3" } : new string[0]);
            repository.Attribute(fault == "unknown column" ? "nothing" : "code", "Name", "Defines hierarchical folder at level=1");
            repository.Attribute("area", "Alias", fault == "folder level twice" ? "Defines hierarchical folder at level=1" : "Prefix=");
            // Config creates the logs folder before ClearLogs runs, so the log check sees only
            // this test. Service then rewrites the settings.
            Helpers.Config();
            Helpers.ClearLogs();

            using (var parts = repository.Service())
            using (var hub = new Hub(parts.cm))
            {
                // Overrides the LICENSED value that Service sets, and only for the unlicensed
                // case.
                parts.cm.LICENSED = fault != "unlicensed";
                // Each pass gives its connections back, so the next passes still get one.
                for (var pass = 0; pass < 3; pass++)
                    parts.sDB.GetElementsToSync(parts.dbm);
                Assert.Empty(Published(hub, parts));
            }

            // Only the not-due element had a stamp to keep. The others start with an empty Last
            // read at and are given none.
            Assert.Equal(fault == "not due" ? Yesterday : "", repository.LastReadAt());
            var log = File.ReadAllText(Helpers.TodayLog());
            Assert.DoesNotContain("Can not open connection", log);
            Assert.Contains(new Dictionary<string, string>
            {
                ["not due"] = "there are not elements with read data only or valid syncronize values",
                ["unknown column"] = "column name:nothing don't exist in DB",
                ["folder level twice"] = "hierarchical folder at level can't have repeated values: 1",
                ["failing query"] = "Can not execute the query",
                ["unlicensed"] = "This computer is not licensed",
            }[fault], log);
        }
    }
}
