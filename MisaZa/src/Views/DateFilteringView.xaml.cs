/*
 * Turns a selection in the date tree into a DateFilteringRange that outside code can bind to.
 * Preset items such as today, three days, a week, two weeks and thirty days set only the From
 * bound, counted back from today's midnight. The StackPanel item builds a custom range from the
 * FromDate and ToDate pickers. When the control loads, it selects TodayItem, so the range starts
 * at today without waiting for a click.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MisaZa.Utils;
using PropertyChanged;

namespace MisaZa.Views
{
    [AddINotifyPropertyChangedInterface]
    /// <summary>
    /// Interaction logic for DateFilteringView.xaml
    /// </summary>
    public partial class DateFilteringView : UserControl
    {
        /// <summary>
        /// Registered under the name DateFilteringRange. The default range object is created once,
        /// when the class is initialized, and starts at today. The change callback writes the new
        /// value back through the CLR setter, where the equality check stops it from being set
        /// again.
        /// </summary>
        public static readonly DependencyProperty DateFilteringRangeProperty = DependencyProperty.Register(
            nameof(DateFilteringRange),
            typeof(DateFilteringRange),
            typeof(DateFilteringView),
            new UIPropertyMetadata(new DateFilteringRange() { From = DateTime.Today }, DateFilteringRangePropertyChange)
        );

        public DateFilteringRange DateFilteringRange
        {
            get => (DateFilteringRange)GetValue(DateFilteringRangeProperty);
            set
            {
                // Calls SetValue only when the value differs by the type's != test, so writing
                // back the same value does nothing.
                if (DateFilteringRange != value)
                    SetValue(DateFilteringRangeProperty, value);
            }
        }

        private static void DateFilteringRangePropertyChange(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            ((DateFilteringView)dpo).DateFilteringRange = (DateFilteringRange)args.NewValue;
        }

        public DateFilteringView()
        {
            InitializeComponent();

            DateTree.SelectedItemChanged += DateTree_SelectedItemChanged;

            Loaded += DateFilteringView_Loaded;
        }

        private void DateFilteringView_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the item raises SelectedItemChanged, and the handler then sets From to
            // today.
            TodayItem.IsSelected = true;
        }

        private void DateTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The StackPanel item holds the date pickers. An empty picker leaves that side open:
            // no From date gives DateTime.MinValue, and no To date gives DateTime.MaxValue. A To
            // date counts to the end of its day. The range is read only when this item becomes
            // selected.
            if (e.NewValue is StackPanel)
            {
                DateTime from = FromDate.SelectedDate != null ? FromDate.SelectedDate.Value : DateTime.MinValue;
                DateTime to = ToDate.SelectedDate != null ? ToDate.SelectedDate.Value.AddDays(1).AddTicks(-1) : DateTime.MaxValue;
                DateFilteringRange = new DateFilteringRange
                {
                    From = from,
                    To = to
                };
            }
            else if (e.NewValue is TreeViewItem ti)
            {
                // Selecting the root has no range of its own, so the selection moves to TodayItem,
                // which raises the handler again.
                if (ti == DateTreeRoot)
                {
                    TodayItem.IsSelected = true;
                    return;
                }
                // Presets are matched by the item's x:Name. For example, WeekItem gives From =
                // DateTime.Today.AddDays(-7), and MonthItem is a fixed 30 days, not a calendar
                // month.
                switch (ti.Name)
                {
                    case nameof(DateTreeRoot):
                        TodayItem.IsSelected = true;
                        break;
                    case nameof(TodayItem):
                        DateFilteringRange = new DateFilteringRange()
                        {
                            From = DateTime.Today
                        };
                        break;
                    case nameof(ThreeDaysItem):
                        DateFilteringRange = new DateFilteringRange()
                        {
                            From = DateTime.Today.AddDays(-3)
                        };
                        break;
                    case nameof(WeekItem):
                        DateFilteringRange = new DateFilteringRange()
                        {
                            From = DateTime.Today.AddDays(-7)
                        };
                        break;
                    case nameof(TwoWeekItem):
                        DateFilteringRange = new DateFilteringRange()
                        {
                            From = DateTime.Today.AddDays(-14)
                        };
                        break;
                    case nameof(MonthItem):
                        DateFilteringRange = new DateFilteringRange()
                        {
                            From = DateTime.Today.AddDays(-30)
                        };
                        break;
                    // Any other item name leaves the current range as it is.
                    default:
                        break;
                }
            }
        }
    }
}
