/*
 * Tests the Google calendar import and the write-back of task titles against a JSON events file in
 * a calendar folder. Each test writes that file, then runs the service or editable and checks the
 * stored TaskProcessing rows or the rewritten file. The class also serves as the import's
 * IProgressControl, so progress messages end up in Logged next to the logger output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Elvavex.Contents;
using Elvavex.Web;
using Elvavex.Web.Models;
using Elvavex.Web.Services.Editable;
using Microsoft.Extensions.DependencyInjection;
using ProjectsNS.Models;
using ProjectsNS.Services;
using Xunit;

namespace ProjectsLib.Tests
{
    public class CalendarTests : HostTest, IProgressControl
    {
        /// <summary>
        /// Both tests use this one path. The import reads it, and the second test expects the save
        /// to rewrite the event inside it.
        /// </summary>
        private const string CalendarFile = "calendar/YOUR_CALENDAR_ID@group.calendar.google.com.json";

        /// <summary>
        /// Builds one timed event as JSON in November 2026. Day is the two-digit day, and from and
        /// to are "HH:mm", to which ":00" seconds are appended. A null color interpolates as an
        /// empty string, so colorId is written as "" rather than left out.
        /// </summary>
        private static string evt(string id, string summary, string day, string from, string to, string color = null)
        {
            return $"{{\"id\": \"{id}\", \"summary\": \"{summary}\", \"colorId\": \"{color}\", " +
                $"\"start\": {{\"dateTime\": \"2026-11-{day}T{from}:00\"}}, \"end\": {{\"dateTime\": \"2026-11-{day}T{to}:00\"}}}}";
        }

        /// <summary>
        /// Seven events, each testing a different case. e1 has the title under test. e2 belongs to
        /// Jana. e3 has the unknown user Petr. e4 and e5 are further titled events, e5 with a
        /// color. e6 has no summary. e7 is an all-day event given by date only. Only e1 and e2 are
        /// expected to be stored.
        /// </summary>
        private void writeCalendar(string karelsTitle)
        {
            Directory.CreateDirectory("calendar");
            File.WriteAllText(CalendarFile, "[" + string.Join(",",
                evt("e1", karelsTitle, "02", "09:00", "10:30"),
                evt("e2", "Jana - shop", "03", "13:00", "17:00"),
                evt("e3", "Petr meeting", "04", "08:00", "09:00"),
                evt("e4", "Karel volno", "05", "08:00", "16:00"),
                evt("e5", "Jana review", "06", "08:00", "09:00", "3"),
                "{\"id\": \"e6\", \"start\": {\"dateTime\": \"2026-11-07T08:00:00\"}, \"end\": {\"dateTime\": \"2026-11-07T09:00:00\"}}",
                "{\"id\": \"e7\", \"summary\": \"Jana training\", \"start\": {\"date\": \"2026-11-09\"}, \"end\": {\"date\": \"2026-11-10\"}}") + "]");
        }

        /// <summary>
        /// Opens a fresh context on the "projects" database for each call, so the result shows what
        /// the import saved. Sorting by GoogleId puts e1 at index 0.
        /// </summary>
        private List<TaskProcessing> storedTasks()
        {
            using var ctx = RepositoryDbContext.Create("projects");
            return ctx.Set<TaskProcessing>().OrderBy(it => it.GoogleId).ToList();
        }

        [Fact]
        public async Task ImportStoresKnownUsersTasksOnceAndLogsUnknownUsers()
        {
            var import = this.Provider.GetRequiredService<GoogleImportService>();
            this.writeCalendar("Karel: acme web");
            await import.ImportGoogleTasks(this, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));

            var tasks = this.storedTasks();
            // Only e1 and e2 become tasks. The other five events are all skipped, and the test
            // does not separate their reasons.
            Assert.Equal(new[] { "e1", "e2" }, tasks.Select(it => it.GoogleId));
            // Time is the length in hours. e1 runs 09:00 to 10:30, giving 1.5. The "Karel" title
            // prefix is expected to map to the user id "karel.novak".
            Assert.Equal(("Karel: acme web", new DateTime(2026, 11, 2, 9, 0, 0), 1.5m, "karel.novak"), (tasks[0].Title, tasks[0].Date, tasks[0].Time, tasks[0].UserId));
            // e2 runs 13:00 to 17:00, so its time is 4.
            Assert.Equal(("jana.svobodova", 4m), (tasks[1].UserId, tasks[1].Time));
            // The expected message shows the format used for unknown users: the date as dd.MM.yyyy
            // HH:mm, then the summary in lower case.
            Assert.Contains("Unknown user for 04.11.2026 08:00 : petr meeting", this.Logged);

            // The second import changes only e1's title. The count stays at 2 and the title is
            // updated, so tasks are matched to events by GoogleId rather than added again.
            this.writeCalendar("Karel: acme web and shop");
            await import.ImportGoogleTasks(this, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));
            tasks = this.storedTasks();
            Assert.Equal(2, tasks.Count);
            Assert.Equal("Karel: acme web and shop", tasks[0].Title);
        }

        [Fact]
        public async Task SavingATaskWritesItsTitleToItsEvent()
        {
            this.writeCalendar("Karel: acme web");
            // The task is never saved to the database. Only its GoogleId and Title take part in
            // the write-back.
            var task = new TaskProcessing() { Title = "Karel: acme web fixes", GoogleId = "e1" };
            var editable = this.Provider.GetRequiredKeyedService<IEditable>("TaskProcessing");

            // Raising the Saved event on the editable keyed "TaskProcessing" is what triggers the
            // write of the title into the event with the same id.
            await editable.OnEvent(new EditableEventArgs() { EventType = EditableEventType.Saved, Context = new EditableContext() { Target = task } });

            Assert.Contains("\"summary\": \"Karel: acme web fixes\"", File.ReadAllText(CalendarFile));
        }

        /// <summary>
        /// Sends import progress messages into the same Logged list that the logger fills, so
        /// assertions see both.
        /// </summary>
        Task IProgressControl.LogMessage(string message)
        {
            this.Logged.Add(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Progress counters and finishing are ignored, because the tests check only messages and
        /// stored data.
        /// </summary>
        Task IProgressControl.Init(int total, int current) => Task.CompletedTask;

        Task IProgressControl.IncrementMain(int step) => Task.CompletedTask;

        Task IProgressControl.Finish() => Task.CompletedTask;
    }
}
