/*
 * Imports events from one shared Google calendar into TaskProcessing records and pushes title
 * changes back to the calendar. ImportGoogleTasks walks the requested range in windows of at most
 * one month, maps each event to a user by a keyword in its title, upserts the record by GoogleId
 * and reports progress, with a single SaveChanges at the end. createService and getCredentials
 * build the Calendar client from an embedded service credential, used by both the import and
 * UpdateEvent.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Google.Apis.Auth.OAuth2;

using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Microsoft.EntityFrameworkCore;
using ProjectsNS.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ProjectsNS.Services {
    public class GoogleImportService {

        static string[] Scopes = { CalendarService.Scope.CalendarReadonly };
        static string ApplicationName = "Elrotec Calendar stats";
        static string CalendarId = "YOUR_CALENDAR_ID@group.calendar.google.com";
        /// <summary>
        /// Keys are matched as substrings of the lowercased, diacritic-free event title and map to
        /// the stored user id; the first matching entry wins.
        /// </summary>
        static Dictionary<string, string> Users = new Dictionary<string, string>() {
            {"karel","karel.novak" },
            {"jana","jana.svobodova" },
            {"lukas","lukas.dvorak" },
            {"lukáš","lukas.dvorak" },
        };

        public async Task ImportGoogleTasks(IProgressControl progress, DateTime? startDate = null, DateTime? endDate = null) {

            int index = 0;
            try {
                using var ctx = RepositoryDbContext.Create("projects");
                if (startDate == null) {
                    // When no start is given, it resumes from the newest stored task date but
                    // never later than one month ago, so the last month is re-read and edited
                    // events get updated; with no tasks it also starts one month ago.
                    startDate = ctx.Set<TaskProcessing>().OrderByDescending(it => it.Date ?? DateTime.MinValue)?.FirstOrDefault()?.Date ?? DateTime.Now.AddMonths(-1);
                    if (startDate > DateTime.Now.AddMonths(-1))
                        startDate = DateTime.Now.AddMonths(-1);
                }

                var service = await createService();
                await progress.LogMessage("Connecting to google...");

                var firstStartDate = startDate.Value;
                var stopDate = endDate ?? DateTime.Now;
                endDate = startDate.Value.AddMonths(1);
                if (endDate > stopDate) endDate = stopDate;
                var totalDays = stopDate.Subtract(startDate.Value).TotalDays;
                int countNew = 0;
                // Provisional total of 1000; it is re-estimated per event below and set to the
                // real count at the end.
                await progress.Init(1000, 0);
                while (endDate <= stopDate) {
                    var requestStart = startDate;
                    var request = service.Events.List(CalendarId);
                    request.TimeMinDateTimeOffset = startDate;
                    request.TimeMaxDateTimeOffset = endDate;
                    request.ShowDeleted = false;
                    request.SingleEvents = true;
                    request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                    request.MaxResults = 1000;
                    // Execute blocks, and at most 1000 events come back per window; later events
                    // are still reached because the next window starts at the last event seen.
                    var events = request.Execute();

                    foreach (var evt in events.Items) {
                        await progress.IncrementMain(1);
                        index++;
                        // An event without a title counts as one of an unknown user.
                        string eventTitle = (evt.Summary ?? "").ToLower().RemoveDiacritics();
                        var user = Users.Where(it => eventTitle.Contains(it.Key)).Select(it => it.Value).FirstOrDefault();
                        if (user == null) {
                            await progress.LogMessage("Unknown user for {0:dd.MM.yyyy HH:mm} : {1}".FormatWith(evt.Start.DateTime, eventTitle));
                            continue;
                        }
                        // Events titled "volno", with colour 3 or all-day (no DateTime, so no hours)
                        // are skipped after the user check, so an unknown user is logged even for them.
                        if (eventTitle.Contains("volno") || evt.ColorId == "3" || evt.Start.DateTime == null)
                            continue;


                        // Looked up by GoogleId, so an event read again in an overlapping window
                        // updates its record instead of adding a second one.
                        var taskProcessing = ctx.Set<TaskProcessing>().Where(it => it.GoogleId == evt.Id).FirstOrDefault();
                        // Duration in hours, e.g. 09:00 to 10:30 gives 1.5.
                        var time = (decimal)(evt.End.DateTime.Value.Subtract(evt.Start.DateTime.Value).TotalHours);

                        if (taskProcessing == null) {
                            countNew++;
                            taskProcessing = new TaskProcessing() { Title = evt.Summary, GoogleId = evt.Id, Date = evt.Start.DateTime.Value, Time = time, UserId = user };
                        }
                        taskProcessing.Title = evt.Summary;
                        taskProcessing.Date = evt.Start.DateTime.Value;
                        taskProcessing.Time = time;
                        taskProcessing.UserId = user;
                        ctx.Save(taskProcessing);
                        // Moves the window start to the latest event start processed, so the next
                        // request resumes there.
                        if (evt.Start.DateTime != null && evt.Start.DateTime > startDate)
                            startDate = evt.Start.DateTime.Value;

                        var days = startDate.Value.Subtract(firstStartDate).TotalDays;
                        if (days > 0)
                            await progress.Init((int)Math.Round(index * totalDays / days), 0);
                    }
                    // Stops once the window has reached stopDate.
                    if (endDate >= stopDate || startDate >= stopDate)
                        break;
                    // No event moved the start forward, so the next window begins where this one
                    // ended; otherwise the same range would be requested again and again.
                    if (startDate == requestStart)
                        startDate = endDate.Value;
                    endDate = startDate.Value.AddMonths(1);
                    if (stopDate < endDate)
                        endDate = stopDate;
                }
                await progress.LogMessage("Nalezeno {0} nových událostí. Ukládám data...".FormatWith(countNew));
                ctx.SaveChanges();
            } catch (Exception ex) {
                // Errors are only logged, so the finishing progress calls below run in every case.
                await progress.LogMessage(new Exception("Error importing google tasks {0}".FormatWith(ex.Message), ex).ToString());
            }
            await progress.Init(index, 0);
            await progress.LogMessage("Completed.");
            await progress.Finish();


        }

        internal async Task<CalendarService> createService() {
            return new CalendarService(new BaseClientService.Initializer() {
                HttpClientInitializer = getCredentials(),
                ApplicationName = ApplicationName,
            });
        }

        internal GoogleCredential getCredentials() {
            using (var stream = this.GetType().Assembly.GetManifestResourceStream("client-secrets.json")) {
                // This local array shadows the static read-only Scopes and grants write access,
                // which UpdateEvent needs.
                string[] Scopes = {
                    CalendarService.Scope.Calendar,
                    CalendarService.Scope.CalendarEvents
                };
                return GoogleCredential.FromStream(stream).CreateScoped(Scopes);
            }
        }

        public async Task UpdateEvent(TaskProcessing task) {
            var service = await createService();
            var evnt = await service.Events.Get(CalendarId, task.GoogleId).ExecuteAsync();
            // Writes back only when the title differs, so an unchanged task costs one read and no
            // update.
            if (evnt != null && evnt.Summary != task.Title) {
                evnt.Summary = task.Title;
                await service.Events.Update(evnt, CalendarId, task.GoogleId).ExecuteAsync();
            }
        }
    }
}
