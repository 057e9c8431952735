/*
 * Runs a one-page wizard step in which the user picks Outlook calendar folders, a title, an update
 * interval in seconds and whether categories are used, and then creates or updates an
 * OutlookCalendarTimeline in the shared wizard State. When the view loads, it lists the folders
 * from OutlookCalendarImporter and pre-checks either a lone folder or those already on the edited
 * timeline, whose settings it also copies into the bound properties. On Next, CanMoveToNextPage
 * runs TrySaveConnection on the UI dispatcher. That method turns the checked items into
 * OutlookCalendar records, fills in the timeline, runs a trial import for today, and adds or
 * updates the timeline in State. If nothing is checked or any step throws, it returns false and
 * the connection status is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.UserModal;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using JetBrains.Annotations;


namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Kept as text for binding. TrySaveConnection reads it as whole seconds, and
        /// CanMoveToNextPage replaces text that is not an integer with "2" before saving.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                    return;

                updateInterval = value;

                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;

                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value)
                    return;

                outlookCalendars = value;

                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;

                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// This is computed, so the OutlookCalendars setter does not notify for it; OnViewLoaded
        /// raises the change by hand after replacing the list. It is false for a null list or one
        /// with a single entry.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null ? OutlookCalendars.Count > 1 : false;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                {
                    return;
                }

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            // These defaults hold for a new timeline; OnViewLoaded overwrites title, interval and
            // categories when an existing timeline is being edited.
            Name = Translation.Current["_IImportCalendarViewModel_AddOutlookEvents_Name"];
            Title = Translation.Current["_IImportCalendarViewModel_AddOutlookEvents_Name"];
            UpdateInterval = "2";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // The folder list is queried and rebuilt on every load, reloads included, so earlier
            // check marks are lost and set again below.
            var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = outlookCalendarFolders
                .Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a })
                .ToList();

            // With one folder there is nothing to choose, so it is checked up front and Next works
            // without a click.
            if (OutlookCalendars.Count() == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // Editing assumes the timeline is an OutlookCalendarTimeline, and the cast throws
            // otherwise. Folders are matched to stored calendars by Id, so a stored calendar whose
            // folder no longer appears simply has no row.
            if (State.EditedTimeline != null)
            {
                OutlookCalendars.Where(x =>
                        ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(
                            y => y.OutlookCalendarId == x.OutlookCalendarFolder.Id))
                    .Each(a => a.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["_IImportCalendarViewModel_DefaultTitle"]
                    : State.EditedTimeline.DisplayName;

                // The stored TimeSpan becomes seconds text, for example 120 seconds becomes "120".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // Raised after the list has been replaced so the view re-reads the computed property.
            OnPropertyChanged("MultipleCalendars");
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run keeps the caller from blocking, and Dispatcher.Invoke moves the body onto
            // the UI thread, where the bound setters and the save run. Empty or non-numeric text
            // such as "abc" falls back to "2" seconds.
            return Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                        UpdateInterval = "2";

                    if (TrySaveConnection())
                        return true;

                    ConnectionStatusVisible = true;
                    return false;
                }));
        }

        [NotNull]
        private OutlookCalendar ToOutlookCalendar([NotNull] OutlookCalendarModelItem outlookCalendarModelItem)
        {
            return new OutlookCalendar
            {
                Name = outlookCalendarModelItem.OutlookCalendarFolder.Name,
                OutlookCalendarId = outlookCalendarModelItem.OutlookCalendarFolder.Id,
                Color = GetCalendarColor(outlookCalendarModelItem.OutlookCalendarFolder.Id)
            };
        }

        /// <summary>
        /// A calendar already on the edited timeline keeps its stored colour, and any other
        /// calendar gets blue. If two stored entries share an Id, SingleOrDefault throws, and
        /// TrySaveConnection catches that into Error.
        /// </summary>
        private int GetCalendarColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var existingCalendar =
                    ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(x =>
                        x.OutlookCalendarId == id);
                if (existingCalendar != null)
                {
                    return existingCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(0,0,255); // default to blue
        }

        private bool TrySaveConnection()
        {
            try
            {
                // Only checked rows are saved, in list order, each mapped through
                // ToOutlookCalendar.
                var outlookCalendars = OutlookCalendars
                    .Where(a => a.IsChecked)
                    .Select(ToOutlookCalendar)
                    .ToList();

                // No selection returns false without setting Error, so the view shows the
                // connection status with no exception.
                if (outlookCalendars.Count == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline comes from the factory, and its SourceTypeName is then
                    // assigned explicitly.
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(
                        OutlookCalendarPlugin.TimelineTypeName,
                        OutlookCalendarPlugin.SourceTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    // The edited timeline is changed in place before the trial import, so a later
                    // exception leaves it already modified.
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["_IImportCalendarViewModel_DefaultTitle"];
                // CanMoveToNextPage has already made UpdateInterval parseable. On a direct call,
                // bad text would make Int32.Parse throw into the catch below.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 2 : Int32.Parse(UpdateInterval));
                timeline.SourceAddress = "";
                timeline.UseCategories = this.UseCategories;
                timeline.OutlookCalendars = outlookCalendars;

                // Both bounds are today's date, so the trial import covers one day.
                var from = Clock.Now().Date;
                var to = Clock.Now().Date;

                // Groups and activities are created through factories bound to this timeline,
                // shifted by the day start from the global settings snapshot. The return value is
                // not kept, and any exception ends in the catch below.
                OutlookCalendarImporter.GetEvents(outlookCalendars, useCategories, () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    from,
                    to,
                    globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

                // Choosing update or add matches the branch that created or reused the timeline
                // above.
                if (State.EditedTimeline != null)
                {
                    State.UpdateTimeline(timeline);
                }
                else
                {
                    State.AddTimeline(timeline);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure is exposed through Error for the view, and returning false makes
                // CanMoveToNextPage show the connection status.
                Error = e;
                return false;
            }
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No further page follows. Together with IsLastPage, the wizard finishes once
            // CanMoveToNextPage returns true.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
