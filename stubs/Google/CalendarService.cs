// Stand-in for Google.Apis.Calendar.v3 (not served, and Google's servers are out of reach): a
// calendar's events are kept in "calendar/<calendarId>.json" in the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
            public const string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>
        /// The initializer is ignored, so no credentials or HTTP client are used, unlike the Google
        /// client, which sends every request to the Calendar API.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer)
        {
            this.Events = new EventsResource();
        }

        public EventsResource Events { get; }
    }

    public class EventsResource
    {
        private static readonly JsonSerializerOptions json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        private static string path(string calendarId) => Path.Combine("calendar", calendarId + ".json");

        private static List<Event> load(string calendarId)
        {
            var file = path(calendarId);
            return File.Exists(file) ? JsonSerializer.Deserialize<List<Event>>(File.ReadAllText(file), json) : new List<Event>();
        }

        public ListRequest List(string calendarId) => new ListRequest(calendarId);

        public Request<Event> Get(string calendarId, string eventId)
        {
            // A missing event throws a plain Exception, whereas the Google client throws
            // GoogleApiException for the API's 404 answer.
            return new Request<Event>(() => load(calendarId).FirstOrDefault(it => it.Id == eventId)
                ?? throw new Exception($"Event {eventId} not found in {calendarId}."));
        }

        public Request<Event> Update(Event body, string calendarId, string eventId)
        {
            return new Request<Event>(() =>
            {
                var events = load(calendarId);
                var index = events.FindIndex(it => it.Id == eventId);
                if (index < 0)
                    throw new Exception($"Event {eventId} not found in {calendarId}.");
                events[index] = body;
                Directory.CreateDirectory("calendar");
                File.WriteAllText(path(calendarId), JsonSerializer.Serialize(events, json));
                return body;
            });
        }

        public class Request<T>
        {
            private readonly Func<T> run;

            internal Request(Func<T> run)
            {
                this.run = run;
            }

            public T Execute() => this.run();

            /// <summary>
            /// The work runs synchronously before a completed task is returned, unlike the Google
            /// client, which awaits an HTTP call.
            /// </summary>
            public Task<T> ExecuteAsync() => Task.FromResult(this.run());
        }

        public class ListRequest
        {
            public enum OrderByEnum
            {
                StartTime,
            }

            private readonly string calendarId;

            internal ListRequest(string calendarId)
            {
                this.calendarId = calendarId;
            }

            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            public bool? ShowDeleted { get; set; }
            public bool? SingleEvents { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public int? MaxResults { get; set; }

            /// <summary>
            /// The events that overlap the TimeMin–TimeMax window.
            /// </summary>
            public Events Execute()
            {
                IEnumerable<Event> items = load(this.calendarId);
                if (this.ShowDeleted != true)
                    items = items.Where(it => it.Status != "cancelled");
                if (this.TimeMinDateTimeOffset != null)
                    items = items.Where(it => it.End?.At > this.TimeMinDateTimeOffset.Value.LocalDateTime);
                if (this.TimeMaxDateTimeOffset != null)
                    items = items.Where(it => it.Start?.At < this.TimeMaxDateTimeOffset.Value.LocalDateTime);
                if (this.OrderBy == OrderByEnum.StartTime)
                    items = items.OrderBy(it => it.Start?.At);
                // With no MaxResults every matching event comes back in one list; the Calendar API
                // returns results in pages and gives a NextPageToken for the rest.
                if (this.MaxResults != null)
                    items = items.Take(this.MaxResults.Value);
                return new Events() { Items = items.ToList() };
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string ColorId { get; set; }
        /// <summary>
        /// "cancelled" for a deleted event.
        /// </summary>
        public string Status { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// "yyyy-MM-dd" for an all-day event, which has no DateTime.
        /// </summary>
        public string Date { get; set; }

        internal DateTime? At => this.DateTime ?? (this.Date == null ? null : System.DateTime.Parse(this.Date));
    }
}
