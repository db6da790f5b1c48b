/*
 * Lets the user build a test list by dragging entries from a template list box into a test list
 * box. A left-button press hit-tests the point to find the ListBoxItem under it and starts a drag
 * only when that item has a Tag; the drop handler adds a copy to the target list, leaving the
 * source item in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for QualiTestEditor.xaml
    /// </summary>
    public partial class QualiTestEditor : Window
    {
        private ListBox _dsrc = null;

        public QualiTestEditor()
        {
            InitializeComponent();
        }

        private void lstTest_Drop(object sender, DragEventArgs e)
        {
            ListBox box = (ListBox)sender;
            ListBoxItem listItem = (ListBoxItem)e.Data.GetData(typeof(ListBoxItem));
            if (listItem != null)
            {
                // A copy is added because a WPF element can have only one logical parent and the
                // dragged item already belongs to the source list.
                ListBoxItem newItem = new ListBoxItem();
                newItem.Style = listItem.Style;
                newItem.Content = listItem.Content;
                newItem.Tag = listItem.Tag;
                box.Items.Add(newItem);
            }
        }

        private void lstTemplate_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBox box = (ListBox)sender;
            _dsrc = box;
            ListBoxItem item = getDataFromListBox(_dsrc, e.GetPosition(box));
            if (item != null)
            {
                if (item.Tag != null)
                    DragDrop.DoDragDrop(box, item, DragDropEffects.Move);
            }
        }

        private static ListBoxItem getDataFromListBox(ListBox source, Point point)
        {
            ListBoxItem data = null;
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object dataItem = DependencyProperty.UnsetValue;
                // Walks up the visual tree from the hit element until the generator recognises an
                // element as an item container; ItemFromContainer returns UnsetValue for anything
                // else.
                while (dataItem == DependencyProperty.UnsetValue && element != null)
                {
                    dataItem = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (dataItem == DependencyProperty.UnsetValue)
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    if (element == source)
                        data = null;
                }

                if (!(dataItem == DependencyProperty.UnsetValue))
                {
                    // Only items added directly as ListBoxItem objects are returned, so data-bound
                    // items yield null.
                    if (dataItem.GetType() == typeof(ListBoxItem))
                        data = (ListBoxItem)dataItem;
                }
            }

            return data;
        }
    }
}
