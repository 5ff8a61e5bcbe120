/*
 * Shows the view model's Tags as a tree and exposes the chosen tag as the SelectedTag dependency
 * property. The model comes from RootItem's DataContext. When it arrives, a subscription watches
 * Tags for additions and, once additions pause for 100 ms, reselects the current tag on the UI
 * thread. The tree is shown only when there is more than one tag. Selecting the root item moves
 * the selection to its first child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CutwiseAgentClient;
using DynamicData.Binding;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using PropertyChanged;

namespace MisaZa.Views
{
    [AddINotifyPropertyChangedInterface]
    /// <summary>
    /// Interaction logic for TagsFilteringView.xaml
    /// </summary>
    public partial class TagsFilteringView : UserControl, IDisposable
    {
        /// <summary>
        /// Defaults to the empty string. The callback writes back through the CLR setter, which
        /// skips equal values.
        /// </summary>
        public static readonly DependencyProperty SelectedTagProperty = DependencyProperty.Register(
            nameof(SelectedTag),
            typeof(string),
            typeof(TagsFilteringView),
            new UIPropertyMetadata("", SelectedTagPropertyChange)
        );

        /// <summary>
        /// The view model taken from RootItem's DataContext; selectTag does nothing while it is
        /// null.
        /// </summary>
        MainWindowViewModel model_;
        private IDisposable _cleanup;

        public string SelectedTag
        {
            get => (string)GetValue(SelectedTagProperty);
            set
            {
                if (SelectedTag != value)
                    SetValue(SelectedTagProperty, value);
            }
        }

        /// <summary>
        /// Uses the tag's index in Tags as the index of RootItem's container, so the tree items
        /// must follow the order of Tags. A tag that is not found falls back to "All".
        /// </summary>
        private void selectTag(string tag)
        {
            if (model_!= null)
            {
                if (model_.Tags.Count < 1) return;

                if (model_.Tags.IndexOf(tag) != -1)
                {
                    // The container is null until it has been generated, and then nothing is
                    // selected.
                    if (RootItem.ItemContainerGenerator.ContainerFromIndex(model_.Tags.IndexOf(tag)) is TreeViewItem container)
                    {
                        container.IsSelected = true;
                    }
                }
                else
                {
                    selectTag("All");
                }
            }

        }

        private static void SelectedTagPropertyChange(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            ((TagsFilteringView)dpo).SelectedTag = (string)args.NewValue;
        }

        public TagsFilteringView()
        {
            InitializeComponent();

            TagsTree.SelectedItemChanged += TagsTree_SelectedItemChanged;

            Loaded += TagsFilteringView_Loaded;

            RootItem.DataContextChanged += TagsFilteringView_DataContextChanged;
        }

        private void TagsFilteringView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (model_ != e.NewValue)
            {
                model_ = e.NewValue as MainWindowViewModel;
                // The previous model's subscription ends here; a DataContext that is not a view
                // model leaves none. Only Add and AddRange changes are passed on. The throttle
                // means a burst of additions leads to one reselect, 100 ms after the last one.
                // ObserveOnDispatcher is needed because the callback changes UI elements.
                _cleanup?.Dispose();
                _cleanup = model_?.Tags.ToObservableChangeSet()
                    .WhereReasonsAre(ListChangeReason.AddRange,
                        ListChangeReason.Add)
                    .Throttle(TimeSpan.FromMilliseconds(100))
                    .ObserveOnDispatcher()
                    .Subscribe(changes =>
                    {
                        selectTag(SelectedTag);
                        // A single tag collapses the tree; two or more show it.
                        TagsTree.Visibility = model_.Tags.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                    });
            }

            // Runs on every DataContext change, even when the model stays the same.
            uncheckRoot();
        }

        private void TagsFilteringView_Loaded(object sender, RoutedEventArgs e)
        {
            uncheckRoot();
        }

        /// <summary>
        /// Deselects the root and selects the first tag's container if one has been generated. With
        /// no items, nothing is selected.
        /// </summary>
        private void uncheckRoot()
        {
            RootItem.IsSelected = false;

            if (RootItem.Items.Count > 0)
                if (RootItem.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem container)
                {
                    container.IsSelected = true;
                }
        }

        private void TagsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The root is not a tag, so selecting it moves the selection to the first tag.
            if (e.NewValue as TreeViewItem == RootItem)
            {
                uncheckRoot();
                return;
            }
            // Tag items arrive as strings. Null, empty or non-string values leave SelectedTag
            // unchanged.
            if (!String.IsNullOrEmpty(e.NewValue as string))
            {
                SelectedTag = e.NewValue as string;
            }
        }

        public void Dispose()
        {
            _cleanup?.Dispose();
        }
    }
}
