/*
 * Drives the final wizard page for adding or editing an Exchange calendar timeline, holding its
 * title, update interval and connection state as bindable properties whose setters notify only
 * when the value changes. A connection check refreshes the Office 365 token and then fetches
 * today's calendar items. It runs when an existing timeline is loaded or when the test command
 * fires, and OnCancel can stop it through the shared cancellation source. Finishing the wizard
 * validates the interval on the UI thread, then saves through SaveTimeline.
 */
using System;
using System.Windows;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Threading;
using System.Threading;
using ManicTime.Office365Calendar.Models;
using System.Windows.Threading;
using System.Threading.Tasks;

#pragma warning disable SA1649
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// ViewModel for settings
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Fields
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Set to true only in OnViewLoaded when a timeline is being edited; ConnectionCheck passes
        /// its inverse to the token refresh.
        /// </summary>
        private bool _isExistingTimeline;
        private DelegateCommand _testConnectionCommand;

        /// <summary>
        /// Kept as text in minutes so the view can bind to it directly; it is parsed only during
        /// validation.
        /// </summary>
        private string _updateInterval;

        private string _name;

        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;

        private string _connectionErrorHelpTopic;

        /// <summary>
        /// Non-null only while ConnectionCheck is running, which is how OnCancel tells whether
        /// there is a check to stop.
        /// </summary>
        CancellationTokenSource cancelSource;
        #endregion

        /// <summary>
        /// Command for checking connection to Exchange Calendar
        /// </summary>
        public DelegateCommand TestConnectionCommand
        {
            get { return _testConnectionCommand; }
            set { _testConnectionCommand = value; }
        }

        /// <summary>
        /// Update interval
        /// </summary>
        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }

            set
            {
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                this.OnPropertyChanged("UpdateInterval");
            }
        }

        /// <summary>
        /// Gets or sets the title of timeline.
        /// This property is also used for initial focus on this page
        /// </summary>
        public string Title
        {
            get
            {
                return _name;
            }

            set
            {
                if (_name == value)
                {
                    return;
                }

                _name = value;
                this.OnPropertyChanged("Title");
            }
        }
        
        /// <summary>
        /// Connection status
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (_isAuthSuccess == value)
                {
                    return;
                }

                _isAuthSuccess = value;
                this.OnPropertyChanged("IsAuthSuccess");
            }
        }
        
        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                this.OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Connection error help topic
        /// </summary>
        public string ConnectionErrorHelpTopic
        {
            get { return _connectionErrorHelpTopic; }
            set
            {
                if (_connectionErrorHelpTopic == value)
                {
                    return;
                }

                _connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;

            // Name and Title start from the same translated text; OnViewLoaded replaces Title when
            // an existing timeline is edited.
            Name = Translation.Current["BTN_Exchange_Calendar"];
            Title = Translation.Current["BTN_Exchange_Calendar"];
            // The 15-minute default is the same value that validation falls back to.
            UpdateInterval = "15";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            // CanExecute is fixed at true, so the user can start a check again at any time,
            // including after a failure.
            TestConnectionCommand = new
            DelegateCommand(() => ConnectionCheck())
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <inheritdoc />
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // EditedTimeline is set only when editing, and the cast below expects an
            // ExchangeCalendarTimeline; any other type throws InvalidCastException.
            if (State.EditedTimeline != null)
            {
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["TIMNAME_Exchange_Calendar"]
                    : State.EditedTimeline.DisplayName;
                if (timeline.AccessToken != null) 
                {
                    // Updates the already set credentials for Exchange calendar timelines.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                _isExistingTimeline = true;
                // The interval is shown in minutes, as the default and the fallback are, for
                // example an interval of 15 minutes is shown as "15".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalMinutes.ToString();

                // An edited timeline is checked as soon as the page loads, while a new one waits
                // for TestConnectionCommand.
                ConnectionCheck();
            }
        }

        /// <summary>
        /// Validate connection
        /// </summary>
        async void ConnectionCheck() 
        {
            try 
            {
                // Check connection of exchange server
                Error = null;
                // The status panel is hidden while the check runs and is shown again only on
                // failure.
                ConnectionStatusVisible = false;

                IsRefreshing = true;
                ShowCancelButton = true;
                // A new source is created for each check, and OnCancel cancels and disposes it.
                cancelSource = new CancellationTokenSource();

                // Because of ConfigureAwait(false), the rest of the method, including the finally
                // block, may run on a thread-pool thread.
                await _authentication.RefreshTokenSilentlyAsync(!_isExistingTimeline, cancelSource.Token).ConfigureAwait(false);

                // Both bounds are today's date and the result is discarded; only whether the call
                // throws matters.
                await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
                IsAuthSuccess = true;
            }
            catch(Exception exception) 
            {
                // Any exception from either call lands here, so the token refresh and the calendar
                // fetch report through the same Error property and status panel.
                Error = exception;
                ApplicationLog.WriteError(exception);
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
            } 
            finally 
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the field tells OnCancel that no check is running any more.
                cancelSource = null;
            }
        }

        /// <summary>
        /// Gets next page. Null means last page
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // Returning null here, together with IsLastPage returning true, makes this page the
            // finish step.
            return null;
        }

        /// <summary>
        /// Implements required interface from <see cref="WizardModel"/>. When on this page, this is are last available options.
        /// </summary>
        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Check whether wizard can be closed for finish
        /// </summary>
        /// <returns> True or False </returns>
        public override Task<bool> CanMoveToNextPage()
        {
            // The task runs on a pool thread, but CheckValidation immediately marshals the work
            // back to the UI dispatcher and blocks until it completes.
            return Task.Run(() => CheckValidation());
        }

        private int getColor()
        {
            // A new timeline gets a fixed RGB color of (242, 210, 189), while an edited timeline
            // keeps its stored Color.
            return State.EditedTimeline == null
                ? ColorHelper.RgbValuesToColor(242, 210, 189)
                : ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        /// <inheritdoc />
        protected override void OnCancel()
        {
            // When no check is running this does nothing at all, including not closing the page.
            // Read once: a check ending on a pool thread may clear the field meanwhile.
            var source = cancelSource;
            if (source != null) 
            {
                source.Cancel();
                source.Dispose();
                // The page asks to close only after a running check has been cancelled.
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool CheckValidation()
        {
            // Dispatcher.Invoke makes the validation and SaveTimeline run on the UI thread, where
            // the bound properties live, and returns their bool result.
            return Application.Current.Dispatcher.Invoke(ValidateControlValues);
        }

        private bool ValidateControlValues()
        {
            // Check some conditions before saving the settings
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                // Empty or non-integer text such as "abc" or "7.5" is reset to "15". Any integer,
                // including "0" or "-5", passes through unchanged.
                UpdateInterval = "15";
            }

            // If every condition are filled, just return true
            if (SaveTimeline())
            {
                return true;
            }

            // If SaveTimeline returns false, the status panel is shown and CanMoveToNextPage
            // yields false, so the wizard stays on this page.
            ConnectionStatusVisible = true;
            return false;
        }
    }
}
