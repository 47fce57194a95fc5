/*
 * Runs WMI queries against this machine or a remote host and turns every outcome into JSON text
 * with "result" and "error" fields, catching exceptions instead of letting them escape. RunQuery
 * holds all rows in memory as flat property maps, while Run streams rows into a JSON array file,
 * reading sixteen fixed property names and stopping at a count or time limit. Both get a scope
 * from InitScope, connect it, then pass it to Query or QueryAndSave. Credentials and the timeout
 * are set at construction and shared by every call on the instance.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Management;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace QuaraLin {
    public class WmiQueryObject {
        private string domain;
        private string serverAddress;
        private string username;
        private string password;

        /// <summary>
        /// Seconds, used only as the remote connection timeout; the four-argument constructor keeps
        /// this default of 20.
        /// </summary>
        private int timeoutSec = 20;

        /// <summary>
        /// Leaves every connection field null, so InitScope always picks the local namespace.
        /// </summary>
        public WmiQueryObject() {
        }

        public WmiQueryObject(string domain, string serverAddress, string username ,string password) {
            this.domain = domain;
            this.serverAddress = serverAddress;
            this.username = username;
            this.password = password;
        }

        public WmiQueryObject(string domain, string serverAddress, string username, string password, int timeout) {
            this.domain = domain;
            this.serverAddress = serverAddress;
            this.username = username;
            this.password = password;
            this.timeoutSec = timeout;
        }

        /// <summary>
        /// Connection failures are reported as JSON with result "false". Query also catches its own
        /// errors, so callers only ever get JSON text back.
        /// </summary>
        public string RunQuery(string wql) {
            try {
                ManagementScope scope = this.InitScope();
                scope.Connect();
                if (scope.IsConnected) {
                    ObjectQuery query = new ObjectQuery(wql);
                    return this.Query(scope, query);
                } else {
                    JObject re = new JObject();
                    re.Add("result", "false");
                    re.Add("error", "Failed to connect to server.");
                    return re.ToString();
                }
            } catch (System.Runtime.CompilerServices.RuntimeWrappedException e) {
                JObject reEx = new JObject();
                reEx.Add("result", "false");
                reEx.Add("error", e.Message);
                return reEx.ToString();
            } catch (System.Runtime.InteropServices.SEHException sehE) {
                JObject reSe = new JObject();
                reSe.Add("result", "false");
                reSe.Add("error", sehE.Message);
                return reSe.ToString();
            } catch (Exception ee) {
                JObject reEe = new JObject();
                reEe.Add("result", "false");
                reEe.Add("error", ee.Message);
                return reEe.ToString();
            }
        }

        /// <summary>
        /// maxCount and watchDogTimeout (milliseconds) are passed straight to QueryAndSave, where a
        /// value of zero or less disables that limit.
        /// </summary>
        public string Run(string saveFilePath, string wql, int maxCount, int watchDogTimeout) {
            try {
                ManagementScope scope = this.InitScope();
                scope.Connect();
                if (scope.IsConnected) {
                    ObjectQuery query = new ObjectQuery(wql);
                    return this.QueryAndSave(saveFilePath, scope, query, maxCount, watchDogTimeout);
                } else {
                    JObject re = new JObject();
                    re.Add("result", "false");
                    re.Add("error", "Failed to connect to server.");
                    return re.ToString();
                }
            } catch (System.Runtime.CompilerServices.RuntimeWrappedException e) {
                JObject reEx = new JObject();
                reEx.Add("result", "false");
                reEx.Add("error", e.Message);
                return reEx.ToString();
            } catch (System.Runtime.InteropServices.SEHException sehE) {
                JObject reSe = new JObject();
                reSe.Add("result", "false");
                reSe.Add("error", sehE.Message);
                return reSe.ToString();
            } catch (Exception ee) {
                JObject reEe = new JObject();
                reEe.Add("result", "false");
                reEe.Add("error", ee.Message);
                return reEe.ToString();
            }
        }

        /// <summary>
        /// Falls back to local when either the server or the user is empty, even if the other is
        /// set. For example, server "hostA" with user "" queries this machine, and the password and
        /// domain are ignored.
        /// </summary>
        private ManagementScope InitScope() {
            if (string.IsNullOrEmpty(this.serverAddress) || string.IsNullOrEmpty(this.username)) {
                return this.InitLocalScope();
            } else {
                return this.InitRemoteScope();
            }
        }

        private ManagementScope InitLocalScope() {
            // The "." host means the local machine, and no ConnectionOptions are given.
            return new ManagementScope(@"\\.\ROOT\cimv2");
        }

        /// <summary>
        /// Logs on over NTLM using the stored domain, impersonates the caller, and uses
        /// PacketPrivacy, so traffic is signed and encrypted. The timeout limits only the
        /// connection options, not how long the enumeration runs.
        /// </summary>
        private ManagementScope InitRemoteScope() {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.EnablePrivileges = true;
            options.Username = this.username;
            options.Password = this.password;
            options.Authority = string.Format("ntlmdomain:{0}", this.domain);
            options.Timeout = TimeSpan.FromSeconds(this.timeoutSec);
            options.Authentication = AuthenticationLevel.PacketPrivacy;
            return new ManagementScope(string.Format(@"\\{0}\ROOT\CIMV2", this.serverAddress), options);
        }

        /// <summary>
        /// A watchdog of -1 turns the time limit off.
        /// </summary>
        private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount) {
            return this.QueryAndSave(saveFilePath, scope, query, maxCount, -1);
        }

        private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount, int watchDogTimeout) {
            // The clock starts before the file is opened, so the time budget also covers opening
            // the file and starting the query.
            var start = DateTime.Now;
            JObject rsp = new JObject();
            StreamWriter sw = null;
            try {
                var option = new EnumerationOptions();
                // A forward-only, return-immediately enumeration yields rows as they arrive rather
                // than caching them. The collection can therefore be walked only once.
                option.Rewindable = false;
                option.ReturnImmediately = true;
                // Overwrites any existing file rather than appending, and writes UTF-8.
                sw = new StreamWriter(saveFilePath, false, Encoding.UTF8);

                var searcher = new ManagementObjectSearcher(scope, query, option);
                var rows = searcher.Get();
                long count = 0;
                sw.Write("[");
                foreach (ManagementBaseObject row in rows) {
                    count++;
                    string strData = "";
                    var objData = row["Data"];
                    // A byte array becomes its decimal values joined by commas, so bytes {1, 255}
                    // become "1,255".
                    if (objData is byte[]) strData = string.Join(",", ((byte[])objData).Select(p => p.ToString()).ToArray());
                    else strData = objData == null ? "" : objData.ToString();

                    string strInsertionStrings = "";
                    var objInsertionStrings = row["InsertionStrings"];
                    if (objInsertionStrings is string[]) strInsertionStrings = string.Join(",", ((string[])objInsertionStrings).Select(p => p.ToString()).ToArray());
                    else strInsertionStrings = objInsertionStrings == null ? "" : objInsertionStrings.ToString();

                    // Every row is read through the same sixteen property names. If the queried
                    // class lacks any one of them, the indexer throws and the catch below deletes
                    // the file.
                    Dictionary<string, string> dict = new Dictionary<string, string>() {
                        { "Category", row["Category"] != null ? row["Category"].ToString() : "" },
                        { "CategoryString", row["CategoryString"] != null ? row["CategoryString"].ToString() : "" },
                        { "ComputerName", row["ComputerName"] != null ? row["ComputerName"].ToString() : "" },
                        { "Data", strData },
                        { "EventCode", row["EventCode"] != null ? row["EventCode"].ToString() : "" },
                        { "EventIdentifier", row["EventIdentifier"] != null ? row["EventIdentifier"].ToString() : "" },
                        { "EventType", row["EventType"] != null ? row["EventType"].ToString() : "" },
                        { "InsertionStrings", strInsertionStrings },
                        { "Logfile", row["Logfile"] != null ? row["Logfile"].ToString() : "" },
                        { "Message", row["Message"] != null ? row["Message"].ToString() : "" },
                        { "RecordNumber", row["RecordNumber"] != null ? row["RecordNumber"].ToString() : "" },
                        { "SourceName", row["SourceName"] != null ? row["SourceName"].ToString() : "" },
                        { "TimeGenerated", row["TimeGenerated"] != null ? row["TimeGenerated"].ToString() : "" },
                        { "TimeWritten", row["TimeWritten"] != null ? row["TimeWritten"].ToString() : "" },
                        { "Type", row["Type"] != null ? row["Type"].ToString() : "" },
                        { "User", row["User"] != null ? row["User"].ToString() : "" }
                    };

                    // Each record is written as indented JSON, preceded by a comma from the second
                    // record on, so the file is a valid JSON array.
                    sw.WriteLine((count > 1 ? "," : "") + JsonConvert.SerializeObject(dict, Formatting.Indented));
                    // Checked after the record is written, so maxCount 3 yields exactly three
                    // records.
                    if (maxCount > 0 && count >= maxCount) {
                        break;
                    }
                    // Checked only between rows, so a slow row can run past the limit. With 5000
                    // the loop stops after the first record written at or after five seconds.
                    if (watchDogTimeout > 0 && (DateTime.Now - start).TotalMilliseconds >= watchDogTimeout) {
                        break;
                    }
                }
                // When no rows come back, the file holds just "[]".
                sw.Write("]");

                rsp.Add("result", "true");
                rsp.Add("error", "");
                // The count of records actually written to the file, which may be less than the
                // query would return.
                rsp.Add("count", count);
            } catch (Exception ee) {
                rsp.Add("result", "false");
                rsp.Add("error", ee.Message);
                // The writer is closed before the file is deleted, since its open handle would
                // block File.Delete. The delete removes the partial, unterminated array.
                if (sw != null) {
                    sw.Close();
                    sw = null;
                }
                if (File.Exists(saveFilePath)) {
                    try {
                        File.Delete(saveFilePath);
                    } catch (IOException) { }
                }
            } finally {
                // Closes the writer on the success path. After the catch has closed it, sw is
                // already null, so it is not closed twice.
                if (sw != null) {
                    sw.Close();
                    sw = null;
                }
            }
            return rsp.ToString();
        }

        /// <summary>
        /// Collects every row into a single JArray in memory, using the default enumeration
        /// options. OfType keeps only ManagementObject items.
        /// </summary>
        private string Query(ManagementScope scope, ObjectQuery query) {
            JObject re = new JObject();
            try {
                var searcher = new ManagementObjectSearcher(scope, query);
                var rows = searcher.Get().OfType<ManagementObject>();
                JArray jsonRows = new JArray();
                foreach (ManagementObject row in rows) {
                    jsonRows.Add(GetProperties(row));
                }

                re.Add("result", "true");
                re.Add("error", "");
                re.Add("rows", jsonRows);
                re.Add("count", jsonRows.Count);
            } catch (Exception ee) {
                re.Add("result", "false");
                re.Add("error", ee.Message);
            }
            return re.ToString();
        }

        /// <summary>
        /// Every value is flattened to a string. A string[] is comma-joined, so {"a","b"} becomes
        /// "a,b", while any other array type, such as a numeric one, becomes "". Null values become
        /// "".
        /// </summary>
        private static JObject GetProperties(ManagementObject row) {
            JObject re = new JObject();
            foreach (PropertyData prop in row.Properties) {
                if (prop.IsArray) {
                    var arrVal = prop.Value as string[];
                    re.Add(prop.Name, arrVal != null ? string.Join(",", arrVal) : "");
                } else {
                    re.Add(prop.Name, prop.Value == null ? string.Empty : prop.Value.ToString());
                }
            }

            return re;
        }

        /// <summary>
        /// Produces WMI's DMTF datetime text, the form used for datetime values in WQL comparisons.
        /// </summary>
        private static string GetDmtfFromDateTime(DateTime dateTime) {
            return ManagementDateTimeConverter.ToDmtfDateTime(dateTime);
        }

        private static string GetDmtfFromDateTime(string dateTime) {
            // Convert.ToDateTime parses the text with the current culture and throws
            // FormatException on text it cannot read.
            return GetDmtfFromDateTime(Convert.ToDateTime(dateTime));
        }

        private static string GetDateTimeFromDmtfDate(string dateTime) {
            // The DateTime is rendered with the current culture's default format.
            return ManagementDateTimeConverter.ToDateTime(dateTime).ToString();
        }

        private static string MakeTimeFormat(string dateTime) {
            // Reformats text laid out as yyyyMMddHHmmss into "yyyy-MM-dd HH:mm:ss", then appends
            // everything from index 14 unchanged, such as fractional seconds and offset. Input
            // shorter than 14 characters makes Substring throw.
            return dateTime.Substring(0, 4) + "-" + dateTime.Substring(4, 2) + "-" + dateTime.Substring(6, 2) + " " + dateTime.Substring(8, 2) + ":" + dateTime.Substring(10, 2) + ":" + dateTime.Substring(12, 2) + dateTime.Substring(14);
        }
    }
}
