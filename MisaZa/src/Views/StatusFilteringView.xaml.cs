/*
 * Keeps a StatusFilteringMode dependency property and the selection in the status tree in step
 * with each other. Each StackPanel child of StatusTreeRoot stands for one mode, held in its Tag.
 * Its label and icon turn white when selected, and return to black and to the icon's own colour
 * when deselected. The icon colours are read once in the constructor so they can be restored
 * later. Selecting anything that is not such a panel moves the selection back to AllItem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MisaZa.Utils;
using PropertyChanged;
using MahApps.Metro.Controls;
using ReactiveUI;
using System.Reactive.Disposables;
using CutwiseAgentClient;
using System.Reactive.Linq;
using MahApps.Metro.IconPacks;

namespace MisaZa.Views
{
    [AddINotifyPropertyChangedInterface]

    /// <summary>
    /// Interaction logic for StatusFilteringView.xaml
    /// </summary>
    public partial class StatusFilteringView : UserControl
    {
        /// <summary>
        /// Defaults to StatusFilteringMode.All. The callback moves the tree selection to the new
        /// mode, however the value was set.
        /// </summary>
        public static readonly DependencyProperty StatusFilteringModeProperty = DependencyProperty.Register(
            nameof(StatusFilteringMode),
            typeof(StatusFilteringMode),
            typeof(StatusFilteringView),
            new UIPropertyMetadata(StatusFilteringMode.All, StatusFilteringModePropertyChange)
        );

        public StatusFilteringMode StatusFilteringMode
        {
            get => (StatusFilteringMode)GetValue(StatusFilteringModeProperty);
            set
            {
                // After a real change, checkSelected moves the tree selection to the panel whose
                // Tag matches the new mode.
                if (StatusFilteringMode != value)
                {
                    SetValue(StatusFilteringModeProperty, value);
                    checkSelected();
                }
            }
        }

        /// <summary>
        /// Maps each panel's Name to its icon's starting Foreground, captured before any repaint.
        /// Panels that share a Name share one entry.
        /// </summary>
        Dictionary<string, Brush> brushes_ = new Dictionary<string, Brush>();

        private static void StatusFilteringModePropertyChange(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            ((StatusFilteringView)dpo).checkSelected();
        }

        public StatusFilteringView()
        {
            InitializeComponent();

            StatusTree.SelectedItemChanged += StatusTree_SelectedItemChanged;
            // Only direct StackPanel items are scanned, and only their PackIcon children are
            // recorded.
            foreach (var item in StatusTreeRoot.Items)
            {
                if (item is StackPanel sp)
                {
                    foreach (var child in TreeHelper.GetChildObjects(sp))
                    {
                        if (child is PackIconControlBase p)
                        {
                            brushes_[sp.Name] = p.Foreground;
                        }
                    }
                }
            }

            // checkSelected runs again on Loaded, because item containers may not exist yet during
            // construction.
            Loaded += StatusFilteringView_Loaded;
        }

        private void StatusFilteringView_Loaded(object sender, RoutedEventArgs e)
        {
            checkSelected();
        }

        /// <summary>
        /// Every item of StatusTreeRoot must be a StackPanel whose Tag holds a StatusFilteringMode,
        /// because both are cast without a check.
        /// </summary>
        private void checkSelected()
        {
            foreach (var item in StatusTreeRoot.Items)
            {
                StackPanel stackPanel = item as StackPanel;
                if ((MisaZa.Utils.StatusFilteringMode)stackPanel.Tag == StatusFilteringMode)
                {
                    // Returns null while containers are not yet generated, and in that case the
                    // selection is left alone.
                    var container = StatusTreeRoot.ContainerFromElement(stackPanel) as TreeViewItem;
                    // The IsSelected check stops an extra SelectedItemChanged when the panel is
                    // already selected.
                    if (container != null && !container.IsSelected)
                    {
                        container.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only direct children are repainted. An icon's Name lookup needs the entry recorded in
        /// the constructor.
        /// </summary>
        private void paintStackPanelForeground(StackPanel stackPanel, bool selected)
        {
            foreach (DependencyObject child in TreeHelper.GetChildObjects(stackPanel))
            {
                if (child is Label l)
                {
                    l.Foreground = selected ? Brushes.White : Brushes.Black;
                }

                if (child is PackIconControlBase p)
                {
                    p.Foreground = selected ? Brushes.White : brushes_[stackPanel.Name];
                }
            }
        }

        private void StatusTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The old panel is repainted before the new one, so only one panel stays white.
            if (e.OldValue is StackPanel si)
                paintStackPanelForeground(si, false);

            if (e.NewValue is StackPanel st)
            {
                paintStackPanelForeground(st, true);
                // The setter's checkSelected finds this container already selected, so it does not
                // loop back.
                StatusFilteringMode = (MisaZa.Utils.StatusFilteringMode)st.Tag;
            }
            else
            {
                // Covers the root and non-panel items by selecting AllItem instead.
                var container = StatusTreeRoot.ContainerFromElement(AllItem) as TreeViewItem;
                if (container != null)
                {
                    container.IsSelected = true;
                }
            }
        }
    }
}
