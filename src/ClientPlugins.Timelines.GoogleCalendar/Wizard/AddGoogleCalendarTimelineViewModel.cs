/*
 * Drives the wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * AuthorizeCommand signs in under a random per-page user id and then loads that account's
 * calendars. For an existing timeline, the list is loaded when the view loads, using the stored
 * key, and the saved calendars come pre-ticked. When the wizard tries to finish, UpdateTimeline
 * runs on the UI thread and writes the title and ticked calendar ids into a new or existing
 * timeline in the wizard state. Failures go through Error, which shows them and turns
 * ConnectionSuccessful false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;

		private DelegateCommand authorizeCommand;
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		private string connectionErrorHelpTopic;
		private UserCredential credentials;
		/// <summary>
		/// A fresh GUID for each instance keys the credential request and becomes the TimelineKey
		/// of a new timeline, so the same key later reloads that account's calendars.
		/// </summary>
		private readonly string userId = Guid.NewGuid().ToString();
		/// <summary>
		/// Non-null only while a sign-in is running; OnCancel checks it to know whether there is a
		/// login to abort.
		/// </summary>
		private CancellationTokenSource loginCancellationSource;

		public AddGoogleCalendarTimelineViewModel(
			ITimelineFactory timelineFactory,
			GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			Name = Translation.Current["Wizard.Steps.GoogleCalendarTimeline"];
			Title = Translation.Current["Wizard.Steps.GoogleCalendarTimeline"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(this.DoAuthenticate);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public DelegateCommand AuthorizeCommand
		{
			get { return authorizeCommand; }
			private set { authorizeCommand = value; }
		}

		public string Title
		{
			get { return title; }
			set
			{
				if (title == value)
					return;
				title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return connectionStatusVisible; }
			set
			{
				if (connectionStatusVisible == value)
					return;
				connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
				OnPropertyChanged(nameof(ConnectionSuccessful));
			}
		}

		public Exception Error
		{
			get { return error; }
			set
			{
				if (Equals(error, value))
					return;
				error = value;
				// Assigning a different exception displays it at once in the host window;
				// assigning the same instance again shows nothing.
				ViewHelper.ShowError(WindowHost, error);
				OnPropertyChanged(nameof(ConnectionSuccessful));
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get { return calendarList; }
			set
			{
				if (calendarList == value)
					return;
				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		public bool CalendarListVisible
		{
			get { return calendarListVisible; }
			set
			{
				if (calendarListVisible == value)
					return;
				calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get { return connectionErrorHelpTopic; }
			set
			{
				if (connectionErrorHelpTopic == value)
					return;
				connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		public bool ConnectionSuccessful
		{
			get
			{
				// True only when there is an edited timeline or credentials from sign-in, and no
				// error is recorded.
				if (State.EditedTimeline != null || credentials != null)
					return this.Error == null;

				return false;
			}
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			var isNewTimeline = State.EditedTimeline == null;
			if (!isNewTimeline)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? Translation.Current["Wizard.Steps.GoogleCalendarTimeline.Title"]
					: State.EditedTimeline.DisplayName;
				// A failed load (service unreachable, access revoked) shows through Error, as
				// after a sign-in.
				try
				{
					await this.LoadCalendarList();
				}
				catch (Exception e)
				{
					this.Error = e;
				}
			}
			// Sign-in is enabled only for new timelines; an edited timeline keeps the account key
			// it was created with.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		/// <summary>
		/// Cancellation is swallowed silently, and any other sign-in failure clears the credentials
		/// and records the error. Cancel button and busy state are reset in every case.
		/// </summary>
		private async void DoAuthenticate()
		{
			try
			{
				this.IsRefreshing = true;
				ShowCancelButton = true;
				this.loginCancellationSource = new CancellationTokenSource();
				await this.RetrieveCredentials(this.loginCancellationSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				this.credentials = null;
				this.Error = ex;
			}
			finally
			{
				this.ShowCancelButton = false;
				this.IsRefreshing = false;
				this.loginCancellationSource = null;
			}

			// Runs even after a cancelled or failed sign-in, so a load failure here can replace
			// the sign-in error in Error.
			try
			{
				await this.LoadCalendarList();
			}
			catch (Exception e)
			{
				this.Error = e;
			}

			OnPropertyChanged(nameof(this.CanMoveToNextPage));
			ConnectionStatusVisible = true;
		}

		private async Task<bool> RetrieveCredentials(CancellationToken cancellationToken)
		{
			this.credentials = await this.googleCalendarService.GetCredentialsAsync(
				this.userId,
				cancellationToken);
			return this.credentials != null;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// The work starts on a pool thread, then is marshalled back through the dispatcher
			// because UpdateTimeline touches bound properties and wizard state. A false result
			// keeps the page open.
			return await Task.Factory.StartNew(this.InvokeInUiThread);
		}

		private bool UpdateTimeline()
		{
			ConnectionStatusVisible = false;

			// With neither an edited timeline nor sign-in credentials there is nothing to save.
			if (this.State.EditedTimeline == null && this.credentials == null)
				return false;

			var timeline = this.State.EditedTimeline == null
				? (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, string.Empty)
				: (GoogleCalendarTimeline)State.EditedTimeline;

			if (this.State.EditedTimeline == null)
			{
				timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				timeline.SourceAddress = string.Empty;
				// Ties the new timeline to the credentials obtained under this page's user id.
				timeline.TimelineKey = this.userId;
			}

			// An empty title falls back to the localized default name.
			timeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["Wizard.Steps.GoogleCalendarTimeline.Title"];
			timeline.UpdateInterval = TimeSpan.FromMinutes(1);
			var calendars = (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(l => l.IsChecked).ToArray();
			// At least one calendar must be ticked (none is when the list failed to load);
			// otherwise the page stays open, the error is shown and the status area is re-shown
			// because it was hidden above.
			if (!calendars.Any())
			{
				this.Error = new ArgumentException("Wizard.Steps.GoogleCalendarTimeline.NothingSelected");
				ConnectionStatusVisible = true;
				return false;
			}
			// Only the ids of ticked calendars are stored: with three listed and two ticked,
			// CalendarsToShow holds those two ids.
			timeline.CalendarsToShow = calendars.Select(l => l.Id)
										.ToArray();

			if (this.State.EditedTimeline == null)
				State.AddTimeline(timeline);
			else
				State.UpdateTimeline(timeline);
			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		/// <summary>
		/// The page is the only step, so GetNextPage returns null and finishing runs through
		/// CanMoveToNextPage.
		/// </summary>
		public override bool IsLastPage => true;

		/// <summary>
		/// Acts only during a sign-in. Cancelling the token makes the pending credential call throw
		/// OperationCanceledException, which DoAuthenticate swallows; the page then asks to close
		/// with Cancel.
		/// </summary>
		protected override void OnCancel()
		{
			if (this.loginCancellationSource != null)
			{
				this.loginCancellationSource.Cancel();
				this.loginCancellationSource.Dispose();
				base.OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private bool InvokeInUiThread()
		{
			return Application.Current.Dispatcher.Invoke(() => this.UpdateTimeline());
		}

		/// <summary>
		/// Exceptions are not caught here; callers put them in Error, and CalendarListVisible then
		/// stays unchanged.
		/// </summary>
		private async Task LoadCalendarList()
		{
			var timeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
			if (timeline == null)
			{
				this.CalendarList = await this.googleCalendarService.GetCalendarList(this.userId);
			}
			else
			{
				this.CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);
				// Marks saved calendars as ticked so that re-saving keeps the previous selection.
				if (timeline.CalendarsToShow != null)
					this.CalendarList.Each(l =>
					{
						if (timeline.CalendarsToShow.Contains(l.Id))
							l.IsChecked = true;
					});
			}
			this.CalendarListVisible = true;
		}
	}
}
