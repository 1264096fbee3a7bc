// Stand-in for the repository server's records management: the tables of locations
// (/+LF/location), event types (/+LF/event), calendar cycles (/+LF/calcycle), cutoff criteria
// (/+LF/coffcrit) and disposition schedules (/+LF/dispsched); record series (XLFMKSERIES), whose
// folders are record folders and whose folders' documents are records; their properties (PROPFIND
// and PROPPATCH of the LF: records properties) and the records verbs on entries: events and
// trigger dates (XLFSETEVENT, XLFSETTRIGGER, XLFGETALTTRIGGERS), cutoff (XLFCUTOFF, XLFUNCUTOFF),
// transfer and final disposition (XLFTRANSFER, XLFDISPOSE), the date calculations (XLFCALC*), the
// eligible records of a record folder, the projected location (/+LF/calclocation) and the date a
// transfer falls due (/+LF/xferelig).
//
// The rules kept here are plain ones: a record folder (or a record cut off on its own) becomes
// eligible for cutoff by its cutoff criterion - "T" at the next period of the criterion's calendar
// cycle after the filing date, "I" the criterion's interval in months after the filing date, "E"
// at the date of its events (any or all of them), "N"/"R" when both hold; a schedule's transfers
// and final disposition fall due their retention months after the cutoff date, or after the date
// of the event of an alternate schedule once that event is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The records state of one record series, record folder or record.
    /// </summary>
    internal sealed class RecordState
    {
        /// <summary>
        /// The properties set with PROPPATCH, by their element names, as sent.
        /// </summary>
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public SortedDictionary<int, DateTime> Events = new SortedDictionary<int, DateTime>();
        public DateTime? TriggerDate;
        public DateTime? CutoffDate;
        public DateTime? DispositionDate;
        /// <summary>
        /// The transfers carried out, by transfer id, with their dates.
        /// </summary>
        public Dictionary<int, DateTime> Transfers = new Dictionary<int, DateTime>();
        public string Reviewer = "";
    }

    public sealed partial class RepositoryServer
    {
        private const int LocationConflict = 9198;
        private const int EventConflict = 9204;
        private const int ScheduleConflict = 9207;
        private const int RMObjectNotFound = 9111;
        private const int ForbiddenRMState = 9115;
        private const int ForbiddenEvent = 9116;
        private const int IneligibleDisposition = 9117;

        private readonly XmlObjectStore locations = new XmlObjectStore("location", "name", LocationConflict, RMObjectNotFound);
        private readonly XmlObjectStore eventTypes = new XmlObjectStore("eventtype", "name", EventConflict, RMObjectNotFound);
        private readonly XmlObjectStore calendarCycles = new XmlObjectStore("calcycle", "code", ErrorCode.AlreadyExists, RMObjectNotFound);
        private readonly XmlObjectStore cutoffCriteria = new XmlObjectStore("coffcrit", "name", ErrorCode.AlreadyExists, RMObjectNotFound);
        private readonly XmlObjectStore schedules = new XmlObjectStore("dispsched", "name", ScheduleConflict, RMObjectNotFound);
        private readonly Dictionary<int, RecordState> recordStates = new Dictionary<int, RecordState>();
        private int nextTransferId = 1;

        /// <summary>
        /// The records properties PROPFIND reads and PROPPATCH writes on entries.
        /// </summary>
        private static readonly HashSet<string> RecordPropertyNames = new HashSet<string>
        {
            "dispschedid", "authority", "reviewcycleid", "reviewinterval", "reviewintervalunit", "coffcritid",
            "permanent", "isclosed", "filingdate", "lastreviewdate", "nextreviewdate", "reviewer", "recordfolderid",
            "locationid", "activeschedid", "iscutoff", "iseligdisp", "rmstate", "iseligcutoff", "cutoffdate",
            "finalelig", "finaldate", "triggerdate", "eventdate", "isdispositioned", "cutoffelig",
            "isindividuallycutoff", "eventtypes", "transfers", "code",
        };

        private static readonly HashSet<string> RecordVerbs = new HashSet<string>
        {
            "XLFSETEVENT", "XLFSETTRIGGER", "XLFCUTOFF", "XLFUNCUTOFF", "XLFTRANSFER", "XLFDISPOSE", "XLFCALCREVIEWDATE",
            "XLFCALCDISPELIG", "XLFCALCXFERDATES", "XLFGETALTTRIGGERS", "XLFARERECELIGFORDISP", "XLFGETRECELIGFORDISP",
            "XLFARERECELIGFORXFER", "XLFGETRECELIGFORXFER", "XLFGETINDEPENDENTREC", "XLFCALCCOFFELIG",
        };

        /// <summary>
        /// The id of the record folder an entry is or lies in: a folder right below a record
        /// series; 0 outside record series.
        /// </summary>
        internal static int RecordFolderId(Entry entry)
        {
            for (Entry e = entry; e.Parent != null; e = e.Parent)
            {
                if (e.Kind == EntryKind.Folder && e.Parent.Kind == EntryKind.RecordSeries)
                {
                    return e.Id;
                }
            }
            return 0;
        }

        private Response RecordObjectRequest(Request request, List<string> rest, XmlObjectStore store)
        {
            CurrentSession(request);
            XElement item = store.Find(request, rest);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, item ?? store.ToCol());
                case "POST":
                    return Xml(200, NumberTransfers(store.Add(ParseBody(request))));
                case "PUT":
                    return Xml(200, NumberTransfers(store.Replace(ExistingObject(item, store), ParseBody(request))));
                case "DELETE":
                    store.Remove(ExistingObject(item, store));
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on " + store.Element);
        }

        private static XElement ExistingObject(XElement item, XmlObjectStore store)
        {
            if (item == null)
            {
                throw new RepositoryError(405, ErrorCode.InvalidOperation, "No " + store.Element + " named.");
            }
            return item;
        }

        /// <summary>
        /// A schedule's new transfers (id 0) get ids of their own.
        /// </summary>
        private XElement NumberTransfers(XElement item)
        {
            foreach (XElement transfer in item.Descendants(Cr + "transfer").Where(t => (int?)t.Attribute("id") == 0 || t.Attribute("id") == null))
            {
                transfer.SetAttributeValue("id", nextTransferId++);
            }
            return item;
        }

        private RecordState RecordStateOf(Entry entry)
        {
            RecordState state;
            if (!recordStates.TryGetValue(entry.Id, out state))
            {
                state = new RecordState();
                recordStates[entry.Id] = state;
            }
            return state;
        }

        /// <summary>
        /// A records property of the entry, else of its record folder, else of its series.
        /// </summary>
        private string RecordSetting(Entry entry, string name)
        {
            for (Entry e = entry; e != null; e = e.Parent)
            {
                RecordState state;
                string value;
                if (recordStates.TryGetValue(e.Id, out state) && state.Props.TryGetValue(name, out value) && value.Length > 0 && value != "0")
                {
                    return value;
                }
                if (e.Kind == EntryKind.RecordSeries)
                {
                    break;
                }
            }
            return null;
        }

        private int RecordIdSetting(Entry entry, string name)
        {
            string value = RecordSetting(entry, name);
            return value == null ? 0 : ParseInt(value, name);
        }

        /// <summary>
        /// The entry whose cutoff and disposition an entry follows: a record cut off on its own,
        /// else its record folder.
        /// </summary>
        private Entry RetentionHolder(Entry entry)
        {
            RecordState state;
            if (entry.Kind == EntryKind.Document && recordStates.TryGetValue(entry.Id, out state) && state.CutoffDate.HasValue)
            {
                return entry;
            }
            int folderId = RecordFolderId(entry);
            if (folderId == 0)
            {
                throw new RepositoryError(404, RMObjectNotFound, "\"" + entry.Name + "\" is not a record folder or record.");
            }
            return repository.FindEntry(folderId);
        }

        private static string RfcDate(DateTime? date)
        {
            return date.HasValue ? date.Value.ToString("r", CultureInfo.InvariantCulture) : "";
        }

        private static DateTime ParseProtocolDate(string text)
        {
            DateTime date;
            if (text == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad date \"" + text + "\"");
            }
            return date;
        }

        private static DateTime AddUnits(DateTime date, int count, string unit)
        {
            return unit == "D" ? date.AddDays(count) : date.AddMonths(count);
        }

        /// <summary>
        /// The first day after the date that begins a period of the calendar cycle: a listed
        /// month (annual cycles) or a listed day of the week (weekly ones).
        /// </summary>
        private static DateTime? NextPeriod(XElement cycle, DateTime after)
        {
            List<int> periods = cycle.Descendants(Cr + "calperiod").Select(p => (int)p.Attribute("ord")).ToList();
            bool annual = (string)cycle.Attribute("type") == "Y";
            DateTime day = after.Date;
            for (int i = 0; i < (annual ? 13 : 8); i++)
            {
                day = annual ? new DateTime(day.Year, day.Month, 1).AddMonths(1) : day.AddDays(1);
                if (periods.Contains(annual ? day.Month : (int)day.DayOfWeek))
                {
                    return day;
                }
            }
            return null;
        }

        private DateTime FilingDate(Entry holder)
        {
            string filed = RecordSetting(holder, "filingdate");
            return filed == null ? holder.Created : ParseProtocolDate(filed);
        }

        /// <summary>
        /// When the holder becomes eligible for cutoff by its cutoff criterion; null while it
        /// does not. Event dates given stand for the ones set on the holder.
        /// </summary>
        private DateTime? CutoffEligibility(Entry holder, IDictionary<int, DateTime> events = null)
        {
            XElement criterion = cutoffCriteria.Find(RecordIdSetting(holder, "coffcritid"));
            if (criterion == null)
            {
                return null;
            }
            string type = (string)criterion.Attribute("type");
            DateTime? byTime = null;
            if (type == "T" || type == "N")
            {
                XElement cycle = calendarCycles.Find((int?)criterion.Attribute("cycle") ?? 0);
                byTime = cycle == null ? null : NextPeriod(cycle, FilingDate(holder));
            }
            else if (type == "I" || type == "R")
            {
                byTime = FilingDate(holder).AddMonths((int?)criterion.Attribute("interval") ?? 0);
            }
            DateTime? byEvent = null;
            if (type == "E" || type == "N" || type == "R")
            {
                byEvent = EventDate(holder, criterion, events);
            }
            if (type == "E")
            {
                return byEvent;
            }
            if (type == "N" || type == "R")
            {
                return byTime.HasValue && byEvent.HasValue ? (DateTime?)(byTime > byEvent ? byTime : byEvent) : null;
            }
            return byTime;
        }

        /// <summary>
        /// The date the criterion's events were met on the holder: the first one set when any
        /// will do, else the last once all are set.
        /// </summary>
        private DateTime? EventDate(Entry holder, XElement criterion, IDictionary<int, DateTime> set = null)
        {
            if (criterion == null)
            {
                return null;
            }
            set = set ?? RecordStateOf(holder).Events;
            List<int> events = criterion.Descendants(Cr + "eventref").Select(e => (int)e.Attribute("id")).ToList();
            List<DateTime> dates = events.Where(set.ContainsKey).Select(e => set[e]).ToList();
            XElement group = criterion.Element(Cr + "eventtypes");
            bool any = group != null && (string)group.Attribute("triggerwithany") == "T";
            if (dates.Count == 0 || (!any && dates.Count < events.Count))
            {
                return null;
            }
            return any ? dates.Min() : dates.Max();
        }

        /// <summary>
        /// The schedule in force: the entry's own, or its alternate once the alternate's event is
        /// set on the holder. The date its retention counts from comes with it.
        /// </summary>
        private XElement ActiveSchedule(Entry entry, Entry holder, out DateTime? since)
        {
            XElement schedule = schedules.Find(RecordIdSetting(entry, "dispschedid"));
            since = RecordStateOf(holder).CutoffDate;
            if (schedule != null)
            {
                foreach (XElement alternate in schedule.Elements(Cr + "altsched"))
                {
                    DateTime date;
                    if (RecordStateOf(holder).Events.TryGetValue((int)alternate.Attribute("eventtypeid"), out date))
                    {
                        since = date;
                        return schedules.Find((int)alternate.Attribute("schedid")) ?? schedule;
                    }
                }
            }
            return schedule;
        }

        private static DateTime? After(DateTime? date, XElement withRetention)
        {
            return date.HasValue && withRetention != null ? (DateTime?)date.Value.AddMonths((int?)withRetention.Attribute("retention") ?? 0) : null;
        }

        /// <summary>
        /// The records verbs and properties on entries; null when the request is none of them.
        /// </summary>
        private Response RecordsEntryRequest(Request request, Entry entry, List<string> names)
        {
            switch (request.Method)
            {
                case "XLFMKSERIES":
                    return MakeRecordSeries(request, names);
                case "PROPFIND":
                case "PROPPATCH":
                    if (request.Body.Length == 0)
                    {
                        return null;
                    }
                    XElement body = ParseBody(request);
                    if (!body.Descendants(Dav + "prop").Elements().Any(p => p.Name.Namespace == Cr && RecordPropertyNames.Contains(p.Name.LocalName)))
                    {
                        return null;
                    }
                    return request.Method == "PROPFIND" ? RecordPropFind(Existing(entry, names), body) : RecordPropPatch(request, Existing(entry, names), body);
            }
            if (!RecordVerbs.Contains(request.Method))
            {
                return null;
            }
            entry = Existing(entry, names);
            Entry holder = RetentionHolder(entry);
            RecordState state = RecordStateOf(holder);
            switch (request.Method)
            {
                case "XLFSETEVENT":
                    foreach (XElement set in ParseBody(request).Elements(Cr + "setevent"))
                    {
                        int id = (int)set.Attribute("id");
                        if ((string)set.Attribute("isset") == "T")
                        {
                            if (eventTypes.Find(id) == null)
                            {
                                throw new RepositoryError(409, ForbiddenEvent, "No event type " + id.ToString(CultureInfo.InvariantCulture));
                            }
                            state.Events[id] = ParseProtocolDate((string)set.Attribute("eventdate"));
                        }
                        else
                        {
                            state.Events.Remove(id);
                        }
                    }
                    return new Response(204);
                case "XLFSETTRIGGER":
                    XElement trigger = ParseBody(request);
                    RecordStateOf(entry).TriggerDate = (string)trigger.Attribute("isset") == "T" ? (DateTime?)ParseProtocolDate((string)trigger.Attribute("triggerdate")) : null;
                    return new Response(204);
                case "XLFCUTOFF":
                    if (RecordStateOf(entry).CutoffDate.HasValue || (holder == entry && entry.IsFolder && !CutoffEligibility(entry).HasValue))
                    {
                        throw new RepositoryError(409, ForbiddenRMState, "\"" + entry.Name + "\" cannot be cut off.");
                    }
                    RecordStateOf(entry).CutoffDate = DateTime.UtcNow;
                    return new Response(204);
                case "XLFUNCUTOFF":
                    if (!state.CutoffDate.HasValue || state.DispositionDate.HasValue || state.Transfers.Count > 0)
                    {
                        throw new RepositoryError(409, ForbiddenRMState, "\"" + entry.Name + "\" cannot be uncut.");
                    }
                    state.CutoffDate = null;
                    return new Response(204);
                case "XLFTRANSFER":
                    int transferId = ParseInt(request.Header("X-LF-TransferID"), "transfer id");
                    XElement transfer = TransfersDue(entry, holder).FirstOrDefault(t => (int)t.Attribute("id") == transferId);
                    if (transfer == null || state.Transfers.ContainsKey(transferId))
                    {
                        throw new RepositoryError(409, IneligibleDisposition, "Transfer " + transferId.ToString(CultureInfo.InvariantCulture) + " is not due.");
                    }
                    state.Transfers[transferId] = DateTime.UtcNow;
                    return new Response(204);
                case "XLFDISPOSE":
                    if (!IsEligibleForDisposition(entry, holder))
                    {
                        throw new RepositoryError(409, IneligibleDisposition, "\"" + entry.Name + "\" is not eligible for final disposition.");
                    }
                    state.DispositionDate = DateTime.UtcNow;
                    return new Response(204);
                case "XLFCALCREVIEWDATE":
                    return Xml(200, new XElement(Cr + "reviewdate", LfPrefix(), RfcDate(NextReview(entry, ParseProtocolDate(ParseBody(request).Value)))));
                case "XLFCALCDISPELIG":
                    DateTime? since;
                    XElement schedule = CalculationBase(request, entry, holder, out since);
                    return Xml(200, new XElement(Cr + "finalelig", LfPrefix(), RfcDate(After(since, schedule))));
                case "XLFCALCXFERDATES":
                    XElement active = CalculationBase(request, entry, holder, out since);
                    List<XElement> transfers = active == null ? new List<XElement>() : active.Descendants(Cr + "transfer").ToList();
                    return Xml(200, new XElement(Cr + "transfers", LfPrefix(), new XAttribute("transfer-count", transfers.Count),
                        transfers.Select((t, i) => new XElement(Cr + "transfer", new XAttribute("id", (int)t.Attribute("id")),
                            new XAttribute("transfernum", i + 1), new XAttribute("transferdate", RfcDate(After(since, t)))))));
                case "XLFCALCCOFFELIG":
                    DateTime? eligible = CutoffEligibility(holder, ParseBody(request).Elements(Cr + "eventtype")
                        .ToDictionary(e => (int)e.Attribute("eventtypeid"), e => ParseProtocolDate((string)e.Attribute("eventdate"))));
                    if (!eligible.HasValue)
                    {
                        throw new RepositoryError(409, ForbiddenRMState, "\"" + holder.Name + "\" does not become eligible for cutoff by those events.");
                    }
                    return Xml(200, new XElement(Cr + "cutoffelig", LfPrefix(), RfcDate(eligible)));
                case "XLFGETALTTRIGGERS":
                    return Xml(200, new XElement(Cr + "settrigger", LfPrefix(), AlternateTriggers(entry, holder)));
                case "XLFARERECELIGFORDISP":
                    return Xml(200, new XElement(Cr + "iseligdisp", LfPrefix(), RecordsOf(entry).Any(r => IsEligibleForDisposition(r, RetentionHolder(r))) ? "T" : "F"));
                case "XLFGETRECELIGFORDISP":
                    return EntryListing(RecordsOf(entry).Where(r => IsEligibleForDisposition(r, RetentionHolder(r))));
                case "XLFARERECELIGFORXFER":
                    return Xml(200, new XElement(Cr + "iseligxfer", LfPrefix(), RecordsOf(entry).Any(IsEligibleForTransfer) ? "T" : "F"));
                case "XLFGETRECELIGFORXFER":
                    return EntryListing(RecordsOf(entry).Where(IsEligibleForTransfer));
                case "XLFGETINDEPENDENTREC":
                    return EntryListing(RecordsOf(entry).Where(r => RetentionHolder(r) == r));
            }
            return null;
        }

        /// <summary>
        /// XLFMKSERIES: a record series at the path, with the code of the LF:newseries body.
        /// </summary>
        private Response MakeRecordSeries(Request request, List<string> names)
        {
            string code = (string)ParseBody(request).Attribute("code") ?? "";
            Response created = Create(request, names, EntryKind.RecordSeries, CurrentSession(request));
            Entry series = repository.FindEntry(ParseInt(created.Headers.First(h => h.Key == "X-LF-ID").Value, "entry id"));
            series.Code = code;
            return created;
        }

        /// <summary>
        /// The schedule and start date an XLFCALC* body asks about: a cutoff date, or event dates
        /// that stand in for the cutoff event or an alternate schedule's event.
        /// </summary>
        private XElement CalculationBase(Request request, Entry entry, Entry holder, out DateTime? since)
        {
            XElement body = ParseBody(request);
            XElement schedule = schedules.Find(RecordIdSetting(entry, "dispschedid"));
            if (body.Name == Cr + "cutoffdate")
            {
                since = ParseProtocolDate(body.Value);
                return schedule;
            }
            Dictionary<int, DateTime> events = body.Elements(Cr + "eventtype").ToDictionary(e => (int)e.Attribute("eventtypeid"), e => ParseProtocolDate((string)e.Attribute("eventdate")));
            foreach (XElement alternate in schedule == null ? Enumerable.Empty<XElement>() : schedule.Elements(Cr + "altsched"))
            {
                DateTime date;
                if (events.TryGetValue((int)alternate.Attribute("eventtypeid"), out date))
                {
                    since = date;
                    return schedules.Find((int)alternate.Attribute("schedid"));
                }
            }
            XElement criterion = cutoffCriteria.Find(RecordIdSetting(holder, "coffcritid"));
            List<int> cutoffEvents = criterion == null ? new List<int>() : criterion.Descendants(Cr + "eventref").Select(e => (int)e.Attribute("id")).ToList();
            List<DateTime> dates = cutoffEvents.Where(events.ContainsKey).Select(e => events[e]).ToList();
            if (dates.Count == 0)
            {
                throw new RepositoryError(409, ForbiddenEvent, "None of the events governs this entry's retention.");
            }
            since = dates.Max();
            return schedule;
        }

        private DateTime NextReview(Entry entry, DateTime from)
        {
            XElement cycle = calendarCycles.Find(RecordIdSetting(entry, "reviewcycleid"));
            DateTime? next = cycle == null ? null : NextPeriod(cycle, from);
            int interval = RecordIdSetting(entry, "reviewinterval");
            if (cycle == null && interval > 0)
            {
                next = AddUnits(from, interval, RecordSetting(entry, "reviewintervalunit"));
            }
            if (!next.HasValue)
            {
                throw new RepositoryError(409, ForbiddenRMState, "\"" + entry.Name + "\" has no review cycle.");
            }
            return next.Value;
        }

        /// <summary>
        /// The transfers of the schedule in force that have fallen due.
        /// </summary>
        private IEnumerable<XElement> TransfersDue(Entry entry, Entry holder)
        {
            DateTime? since;
            XElement schedule = ActiveSchedule(entry, holder, out since);
            return schedule == null ? Enumerable.Empty<XElement>() : schedule.Descendants(Cr + "transfer").Where(t => After(since, t) <= DateTime.UtcNow);
        }

        /// <summary>
        /// GET /+LF/xferelig?entryID=&amp;xferID=: the date a transfer of the schedule in force
        /// falls due for the entry, in the X-LF-EligibilityDate header (yyyy-MM-dd).
        /// </summary>
        private Response TransferEligibility(Request request)
        {
            CurrentSession(request);
            Entry entry = repository.FindEntry(ParseInt(request.QueryValue("entryID"), "entry id"));
            int transferId = ParseInt(request.QueryValue("xferID"), "transfer id");
            Entry holder = RetentionHolder(entry);
            DateTime? since;
            XElement schedule = ActiveSchedule(entry, holder, out since);
            XElement transfer = schedule == null ? null : schedule.Descendants(Cr + "transfer").FirstOrDefault(t => (int)t.Attribute("id") == transferId);
            if (transfer == null)
            {
                throw new RepositoryError(404, RMObjectNotFound, "Transfer " + transferId.ToString(CultureInfo.InvariantCulture) + " is not in the schedule in force.");
            }
            if (!since.HasValue)
            {
                throw new RepositoryError(409, ForbiddenRMState, "\"" + entry.Name + "\" is not cut off.");
            }
            return new Response(204).With("X-LF-EligibilityDate", After(since, transfer).Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        private bool IsEligibleForTransfer(Entry record)
        {
            Entry holder = RetentionHolder(record);
            return TransfersDue(record, holder).Any(t => !RecordStateOf(holder).Transfers.ContainsKey((int)t.Attribute("id")));
        }

        private bool IsEligibleForDisposition(Entry entry, Entry holder)
        {
            DateTime? since;
            XElement schedule = ActiveSchedule(entry, holder, out since);
            XElement final = schedule == null ? null : schedule.Element(Cr + "finaldisp");
            return RecordStateOf(holder).CutoffDate.HasValue && !RecordStateOf(holder).DispositionDate.HasValue && RecordSetting(entry, "permanent") != "T"
                && final != null && (string)final.Attribute("disptype") != "N" && After(since, schedule) <= DateTime.UtcNow;
        }

        /// <summary>
        /// The records of a record folder (its documents at any depth), or the record itself.
        /// </summary>
        private IEnumerable<Entry> RecordsOf(Entry entry)
        {
            return entry.IsFolder ? repository.Entries.Values.Where(e => e.Kind == EntryKind.Document && e.IsWithin(entry) && RecordFolderId(e) != 0).OrderBy(e => e.Id) : new[] { entry };
        }

        private Response EntryListing(IEnumerable<Entry> entries)
        {
            return Xml(200, new XElement(Cr + "entrylisting", LfPrefix(), entries.Select(e => new XElement(Cr + "id", e.Id))));
        }

        /// <summary>
        /// The alternate schedules' events set on the holder, each with its date.
        /// </summary>
        private IEnumerable<XElement> AlternateTriggers(Entry entry, Entry holder)
        {
            XElement schedule = schedules.Find(RecordIdSetting(entry, "dispschedid"));
            foreach (XElement alternate in schedule == null ? Enumerable.Empty<XElement>() : schedule.Elements(Cr + "altsched"))
            {
                int eventId = (int)alternate.Attribute("eventtypeid");
                DateTime date;
                if (RecordStateOf(holder).Events.TryGetValue(eventId, out date))
                {
                    yield return new XElement(Cr + "trigger", new XAttribute("triggerdate", RfcDate(date)), new XAttribute("event", eventId), new XAttribute("tocid", holder.Id));
                }
            }
        }

        /// <summary>
        /// PROPFIND of records properties: each property the body names, with its value now.
        /// </summary>
        private Response RecordPropFind(Entry entry, XElement body)
        {
            bool inSeries = entry.Kind == EntryKind.RecordSeries || RecordFolderId(entry) != 0;
            if (!inSeries)
            {
                throw new RepositoryError(404, RMObjectNotFound, "\"" + entry.Name + "\" is not in a record series.");
            }
            XElement prop = new XElement(Dav + "prop");
            foreach (XElement asked in body.Descendants(Dav + "prop").Elements().Where(p => p.Name.Namespace == Cr))
            {
                prop.Add(new XElement(asked.Name, RecordProperty(entry, asked.Name.LocalName)));
            }
            XElement answer = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", "/lf/+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture)),
                    new XElement(Dav + "propstat", prop, new XElement(Dav + "status", "HTTP/1.1 200 OK"))));
            return Xml(207, answer);
        }

        private object RecordProperty(Entry entry, string name)
        {
            RecordState own = RecordStateOf(entry);
            switch (name)
            {
                case "authority":
                    return RecordSetting(entry, name) ?? "";
                case "dispschedid":
                case "reviewcycleid":
                case "coffcritid":
                case "reviewinterval":
                    return RecordIdSetting(entry, name);
                case "reviewintervalunit":
                    return RecordSetting(entry, name) ?? "N";
                case "permanent":
                case "isclosed":
                    return RecordSetting(entry, name) == "T" ? "T" : "F";
                case "lastreviewdate":
                    return LastReview(own);
                case "nextreviewdate":
                    return LastReview(own).Length > 0 && (calendarCycles.Find(RecordIdSetting(entry, "reviewcycleid")) != null || RecordIdSetting(entry, "reviewinterval") > 0)
                        ? RfcDate(NextReview(entry, ParseProtocolDate(LastReview(own)))) : "";
                case "reviewer":
                    return own.Reviewer;
                case "recordfolderid":
                    return RecordFolderId(entry);
            }
            if (entry.Kind == EntryKind.RecordSeries)
            {
                return "";
            }
            Entry holder = RetentionHolder(entry);
            RecordState state = RecordStateOf(holder);
            DateTime? since;
            XElement schedule = ActiveSchedule(entry, holder, out since);
            DateTime? eligible = CutoffEligibility(holder);
            switch (name)
            {
                case "filingdate":
                    return RfcDate(FilingDate(holder));
                case "triggerdate":
                    return RfcDate(own.TriggerDate);
                case "eventdate":
                    return RfcDate(EventDate(holder, cutoffCriteria.Find(RecordIdSetting(holder, "coffcritid"))));
                case "activeschedid":
                    return schedule == null ? 0 : XmlObjectStore.Id(schedule);
                case "iscutoff":
                    return state.CutoffDate.HasValue ? "T" : "F";
                case "isindividuallycutoff":
                    return holder == entry && !entry.IsFolder ? "T" : "F";
                case "cutoffdate":
                    return RfcDate(state.CutoffDate);
                case "cutoffelig":
                    return RfcDate(eligible);
                case "iseligcutoff":
                    return !state.CutoffDate.HasValue && eligible <= DateTime.UtcNow ? "T" : "F";
                case "finalelig":
                    return RfcDate(After(since, schedule));
                case "iseligdisp":
                    return IsEligibleForDisposition(entry, holder) ? "T" : "F";
                case "finaldate":
                    return RfcDate(state.DispositionDate);
                case "isdispositioned":
                    return state.DispositionDate.HasValue ? "T" : "F";
                case "locationid":
                    XElement last = state.Transfers.OrderBy(t => t.Value).Select(t => schedules.Items.SelectMany(s => s.Descendants(Cr + "transfer")).FirstOrDefault(x => (int)x.Attribute("id") == t.Key)).LastOrDefault(t => t != null);
                    return last == null ? 0 : (int?)last.Attribute("locationid") ?? 0;
                case "rmstate":
                    return state.DispositionDate.HasValue ? "finaldisp" : IsEligibleForDisposition(entry, holder) ? "eligdisp" : state.Transfers.Count > 0 ? "transferred"
                        : state.CutoffDate.HasValue ? "retention" : RecordSetting(holder, "isclosed") == "T" ? "closed" : "open";
                case "eventtypes":
                    return state.Events.Select(e => new XElement(Cr + "setevent", new XAttribute("id", e.Key), new XAttribute("eventdate", RfcDate(e.Value))));
                case "transfers":
                    return schedule == null ? Enumerable.Empty<XElement>() : schedule.Descendants(Cr + "transfer").Select(t => new XElement(Cr + "transfer",
                        new XAttribute("id", (int)t.Attribute("id")), since.HasValue ? new XAttribute("transferelig", RfcDate(After(since, t))) : null,
                        state.Transfers.ContainsKey((int)t.Attribute("id")) ? new XAttribute("transferdate", RfcDate(state.Transfers[(int)t.Attribute("id")])) : null,
                        new XAttribute("transfered", state.Transfers.ContainsKey((int)t.Attribute("id")) ? "T" : "F")));
            }
            return "";
        }

        private static string LastReview(RecordState state)
        {
            string date;
            return state.Props.TryGetValue("lastreviewdate", out date) ? date : "";
        }

        /// <summary>
        /// PROPPATCH of records properties; with X-LF-Cascade: T a series' values go to its
        /// record folders too. A schedule, criterion or cycle must exist.
        /// </summary>
        private Response RecordPropPatch(Request request, Entry entry, XElement body)
        {
            if (entry.Kind != EntryKind.RecordSeries && RecordFolderId(entry) == 0)
            {
                throw new RepositoryError(404, RMObjectNotFound, "\"" + entry.Name + "\" is not in a record series.");
            }
            RepositorySession session = CurrentSession(request);
            List<XElement> props = body.Elements(Dav + "set").Elements(Dav + "prop").Elements().ToList();
            List<XElement> results = new List<XElement>();
            bool failed = false;
            foreach (XElement prop in props)
            {
                int code = 0;
                int id;
                XmlObjectStore referred = prop.Name.LocalName == "dispschedid" ? schedules : prop.Name.LocalName == "coffcritid" ? cutoffCriteria
                    : prop.Name.LocalName == "reviewcycleid" ? calendarCycles : null;
                if (prop.Name.Namespace != Cr || !RecordPropertyNames.Contains(prop.Name.LocalName))
                {
                    code = ErrorCode.UnrecognizedOperation;
                }
                else if (referred != null && (!int.TryParse(prop.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || (id != 0 && referred.Find(id) == null)))
                {
                    code = RMObjectNotFound;
                }
                failed |= code != 0;
                results.Add(PropStat(prop.Name, code));
            }
            if (!failed)
            {
                List<Entry> targets = new List<Entry> { entry };
                if (request.Header("X-LF-Cascade") == "T")
                {
                    targets.AddRange(entry.Children.Where(c => c.Kind == EntryKind.Folder));
                }
                foreach (Entry target in targets)
                {
                    foreach (XElement prop in props)
                    {
                        RecordStateOf(target).Props[prop.Name.LocalName] = prop.Value;
                    }
                    if (target.Kind == EntryKind.RecordSeries && props.Any(p => p.Name.LocalName == "code"))
                    {
                        target.Code = props.Last(p => p.Name.LocalName == "code").Value;
                    }
                }
                if (props.Any(p => p.Name.LocalName == "lastreviewdate"))
                {
                    RecordStateOf(entry).Reviewer = props.First(p => p.Name.LocalName == "lastreviewdate").Value.Length == 0 ? "" : session.User.Name;
                }
            }
            XElement answer = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", "/lf/+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture)),
                    results.Select(r => failed && r.Element(Cr + "lferrorcode") == null ? Failed(r) : r)));
            return Xml(207, answer);
        }

        /// <summary>
        /// GET /+LF/calclocation?id=&amp;date=yyyyMMdd: where a record folder will be on the date,
        /// by the transfers of its schedule due by then (0 while it stays where it is).
        /// </summary>
        private Response ProjectedLocation(Request request)
        {
            CurrentSession(request);
            Entry folder = repository.FindEntry(ParseInt(request.QueryValue("id"), "entry id"));
            DateTime date;
            if (!DateTime.TryParseExact(request.QueryValue("date") ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad date");
            }
            Entry holder = RetentionHolder(folder);
            DateTime? since;
            XElement schedule = ActiveSchedule(folder, holder, out since);
            XElement last = schedule == null ? null : schedule.Descendants(Cr + "transfer").Where(t => After(since, t) <= date).LastOrDefault();
            return Xml(200, new XElement(Cr + "location", LfPrefix(), new XAttribute("id", last == null ? 0 : (int?)last.Attribute("locationid") ?? 0)));
        }
    }
}
