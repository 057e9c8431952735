using System.Diagnostics;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// View for settings
    /// </summary>
    public class AddExchangeCalendarSourceTimelineView : ViewControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AddExchangeCalendarSourceTimelineView"/> class.
        /// </summary>
        public AddExchangeCalendarSourceTimelineView()
        {
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
        /// Initializes the component.
        /// </summary>
        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.8.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ClientPlugins.Timelines.ExchangeCalendar;component/wizard/addexchangecalendarsourcetimelineview.xaml" +
                    "", System.UriKind.Relative);
            
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.8.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            _contentLoaded = true;
        }
    }
}
