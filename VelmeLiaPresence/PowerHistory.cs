/*
 * Parses event-log XML records into small typed events and folds them into a summary that is
 * written out as JSON. Parse keeps only certain provider and ID pairs and returns null for
 * anything else. Callers feed each parsed event to Observe and then call ToJson. Observe depends
 * on the order of calls: a request is ignored if it is older than the latest cancellation, and a
 * completion counts only against an open request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace VelmeLia {
    public sealed class PowerHistoryEvent {
        public DateTime At; public int Kind; public string User = "";
        public static PowerHistoryEvent Parse(string text) {
            // Malformed XML is not caught here, so the exception from Load reaches the caller.
            if (string.IsNullOrEmpty(text) || text.Length > 32768) return null;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 };
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings)) doc.Load(reader);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
            // Every path uses the "e" prefix because the elements are in the event namespace;
            // unprefixed paths would match nothing.
            XmlNode provider = doc.SelectSingleNode("/e:Event/e:System/e:Provider/@Name", ns); XmlNode idNode = doc.SelectSingleNode("/e:Event/e:System/e:EventID", ns); XmlNode timeNode = doc.SelectSingleNode("/e:Event/e:System/e:TimeCreated/@SystemTime", ns);
            int id; DateTime at;
            // A time with no offset is taken as UTC, and the parsed result is always UTC.
            if (provider == null || idNode == null || timeNode == null || !int.TryParse(idNode.InnerText, out id) || !DateTime.TryParse(timeNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at)) return null;
            string name = provider.InnerText;
            // The User32 names are compared ignoring case, but the kernel provider names must
            // match exactly.
            bool allowed = (name.Equals("User32", StringComparison.OrdinalIgnoreCase) || name.Equals("Microsoft-Windows-User32", StringComparison.OrdinalIgnoreCase)) && (id == 1074 || id == 1073 || id == 1075) || name == "Microsoft-Windows-Kernel-Boot" && id == 27 || name == "Microsoft-Windows-Kernel-General" && id == 13 || name == "Microsoft-Windows-Kernel-Power" && (id == 41 || id == 42);
            if (!allowed) return null;
            // Kind 42 is kept only when its TargetState data is exactly "6"; if that data is
            // missing, the event is dropped.
            if(id==42){ XmlNode state=doc.SelectSingleNode("/e:Event/e:EventData/e:Data[@Name='TargetState']",ns); if(state==null||state.InnerText!="6")return null; }
            PowerHistoryEvent item = new PowerHistoryEvent { Kind = id, At = at };
            // The trimmed param7 is kept only if it is 1 to 256 characters long with no control
            // characters; otherwise User stays "".
            if (id == 1074) { XmlNode reason = doc.SelectSingleNode("/e:Event/e:EventData/e:Data[@Name='param7']", ns); if (reason != null) { string value = reason.InnerText.Trim(); bool safe = value.Length > 0 && value.Length <= 256; foreach (char ch in value) if (char.IsControl(ch)) safe = false; if (safe) item.User = value; } }
            return item;
        }
    }

    public sealed class PowerHistoryEvidence {
        /// <summary>
        /// DateTime.MinValue means "not seen"; each field only moves forward to later times.
        /// </summary>
        DateTime started = DateTime.MinValue, completed = DateTime.MinValue, requested = DateTime.MinValue, cancelled = DateTime.MinValue, unexpected = DateTime.MinValue;
        string completedUser = "", requestedUser = "";
        /// <summary>
        /// A cancellation at or after the pending request clears it. For example, a request at
        /// 10:00 and a cancel at 10:05 leave no request.
        /// </summary>
        public void Cancel(DateTime at) { if (at > cancelled) cancelled = at; if (requested <= cancelled) { requested = DateTime.MinValue; requestedUser = ""; } }
        public void Observe(PowerHistoryEvent item) {
            if (item.Kind == 27 && item.At > started) started = item.At;
            else if (item.Kind == 41 && item.At > unexpected) unexpected = item.At;
            else if (item.Kind == 1073 || item.Kind == 1075) Cancel(item.At);
            else if (item.Kind == 1074 && item.At > cancelled && item.At >= requested) { requested = item.At; requestedUser = item.User; }
            else if ((item.Kind == 13 || item.Kind == 42) && requested > cancelled && requested > completed && item.At >= requested && (item.At - requested).TotalMinutes <= 10) { completed = requested; completedUser = requestedUser; }
        }
        private static string Iso(DateTime value) { return value == DateTime.MinValue ? "" : value.ToUniversalTime().ToString("o"); }
        private static string Quote(string value) { StringBuilder sb = new StringBuilder("\""); foreach (char c in value) { if (c == '\\' || c == '"') sb.Append('\\').Append(c); else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); } return sb.Append('"').ToString(); }
        public string ToJson() {
            // A request newer than the last completion is reported as the shutdown, even though it
            // is unconfirmed.
            DateTime shutdown = requested > completed ? requested : completed; string user = requested > completed ? requestedUser : completedUser;
            // shutdownConfirmed is true only when the reported shutdown is the completed one and a
            // later start was seen.
            return "{\"lastStartAt\":" + Quote(Iso(started)) + ",\"shutdownAt\":" + Quote(Iso(shutdown)) + ",\"shutdownUser\":" + Quote(user) + ",\"shutdownConfirmed\":" + (shutdown == completed && completed > DateTime.MinValue && started > completed ? "true" : "false") + ",\"unexpectedShutdownBootAt\":" + Quote(Iso(unexpected)) + "}";
        }
    }

}
