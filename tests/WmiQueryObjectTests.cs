/*
 * Runs WmiQueryObject through the stub WMI classes on a sample repository. The tests check the
 * JSON for local and remote queries, WHERE filters and errors, and the records Run writes to a
 * file. xUnit builds a fresh instance for each test, so every test gets its own temporary save
 * file; tests that create it delete it in finally.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuaraLin;
using Xunit;

namespace Tests {
    /// <summary>Runs through the WMI stand-in under stubs/, on the sample stubs/wmi-repository.json.</summary>
    public class WmiQueryObjectTests {
        private readonly string saveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        public WmiQueryObjectTests() {
            // The variable is process-wide and is read by ManagementScope.Connect, so it must
            // point at the repository copied beside the test assembly before any query runs.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppContext.BaseDirectory, "wmi-repository.json"));
        }

        [Fact]
        public void RunQueryGivesTheLocalRowsAsStrings() {
            JObject json = JObject.Parse(new WmiQueryObject().RunQuery("SELECT * FROM Win32_OperatingSystem"));

            Assert.Equal("true", (string)json["result"]);
            Assert.Equal("", (string)json["error"]);
            Assert.Equal(1, (int)json["count"]);
            JObject row = (JObject)Assert.Single((JArray)json["rows"]);
            Assert.Equal("Example OS 10", (string)row["Caption"]);
            // An array property comes back joined with commas, so the two language strings become
            // en-US,ja-JP; the next assertion requires every value to be a string.
            Assert.Equal("en-US,ja-JP", (string)row["MUILanguages"]);
            Assert.All(row.Properties(), p => Assert.Equal(JTokenType.String, p.Value.Type));
        }

        [Fact]
        public void RunQueryOnARemoteServerGivesItsRows() {
            var wmi = new WmiQueryObject("CORP", "server01", "admin", "secret", 5);
            JObject json = JObject.Parse(wmi.RunQuery("SELECT Caption, Version FROM Win32_OperatingSystem"));

            Assert.Equal("true", (string)json["result"]);
            Assert.Equal(new JObject { { "Caption", "Example Server 2022" }, { "Version", "10.0.20348" } }, ((JArray)json["rows"]).Single(), JToken.EqualityComparer);
        }

        [Fact]
        public void RunSavesTheEventRecords() {
            try {
                JObject json = JObject.Parse(new WmiQueryObject().Run(saveFile, "SELECT * FROM Win32_NTLogEvent", 0, 0));

                Assert.Equal("true", (string)json["result"]);
                Assert.Equal(3, (int)json["count"]);
                string text = File.ReadAllText(saveFile);
                JArray records = JArray.Parse(text);
                Assert.Equal(3, records.Count);
                // Each record is followed by a newline and the records are joined by commas inside
                // brackets, so records a and b are written as [a, newline, comma, b, newline].
                Assert.Equal("[" + string.Join(",", records.Select(r => r + Environment.NewLine)) + "]", text);
                // Data, a byte[] in the stub, is written as comma-joined numbers; the third record
                // keeps all 16 of its properties.
                Assert.Equal("1,16,255", (string)records[0]["Data"]);
                Assert.Equal("Print Spooler,running", (string)records[0]["InsertionStrings"]);
                Assert.Equal("NT AUTHORITY\\NETWORK SERVICE", (string)records[1]["User"]);
                Assert.Equal(16, ((JObject)records[2]).Count);
            } finally {
                File.Delete(saveFile);
            }
        }

        [Fact]
        public void WhereKeepsOnlyMatchingRows() {
            // Keywords, the class name and 'system' match regardless of case, EventType = 2 is
            // compared as a number, and the selected value still comes back as the string 1014.
            JObject json = JObject.Parse(new WmiQueryObject().RunQuery("select EventCode from win32_ntlogevent where Logfile = 'system' and EventType = 2"));

            Assert.Equal(new JArray(new JObject { { "EventCode", "1014" } }), json["rows"], JToken.EqualityComparer);
        }

        [Fact]
        public void ServerWithoutUserQueriesThisMachine() {
            // With an empty user the query is expected to run on this machine, so the local
            // caption appears even though server01 is named.
            JObject json = JObject.Parse(new WmiQueryObject("CORP", "server01", "", "secret").RunQuery("SELECT Caption FROM Win32_OperatingSystem"));

            Assert.Equal("Example OS 10", (string)json["rows"][0]["Caption"]);
        }

        [Fact]
        public void FailuresAreReportedAsErrorJson() {
            JObject unknownServer = JObject.Parse(new WmiQueryObject("CORP", "nohost", "admin", "secret").RunQuery("SELECT * FROM Win32_OperatingSystem"));
            JObject invalidClass = JObject.Parse(new WmiQueryObject().RunQuery("SELECT * FROM Win32_Nothing"));

            // Error replies hold only result and error, with no count or rows; the texts are the
            // messages thrown by the stub's ManagementScope.Connect and
            // ManagementObjectSearcher.Get.
            Assert.Equal(new JObject { { "result", "false" }, { "error", "The RPC server is unavailable." } }, unknownServer, JToken.EqualityComparer);
            Assert.Equal(new JObject { { "result", "false" }, { "error", "Invalid class" } }, invalidClass, JToken.EqualityComparer);
        }

        [Fact]
        public void RunStopsAtMaxCount() {
            try {
                // A max count of 2 stops after two of the three records, in both the reply and the
                // file; 0 in RunSavesTheEventRecords gave all three.
                JObject json = JObject.Parse(new WmiQueryObject().Run(saveFile, "SELECT * FROM Win32_NTLogEvent", 2, 0));

                Assert.Equal(2, (int)json["count"]);
                Assert.Equal(2, JArray.Parse(File.ReadAllText(saveFile)).Count);
            } finally {
                File.Delete(saveFile);
            }
        }

        [Fact]
        public void FailedRunDeletesItsFile() {
            JObject json = JObject.Parse(new WmiQueryObject().Run(saveFile, "SELECT Caption FROM Win32_OperatingSystem", 0, 0));

            // Not found is the message the stub indexer throws for a property a row lacks; after
            // such a failure Run is expected to leave no file behind.
            Assert.Equal(new JObject { { "result", "false" }, { "error", "Not found" } }, json, JToken.EqualityComparer);
            Assert.False(File.Exists(saveFile));
        }
    }
}
