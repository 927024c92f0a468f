/*
 * Provides a drop-down of check boxes built from the keys of a string-to-object dictionary, plus a
 * "Tous" entry that checks or unchecks every item at once. Setting ItemsSource rebuilds the node
 * list bound to the inner combo box. SelectedItems works both ways: it checks the matching nodes
 * when set, and a user click replaces it with a new dictionary. Text shows the checked titles
 * joined by commas, "Tous" when all are checked, or DefaultText when none are.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace MultiSelectComboBox
{
    public partial class MultiSelectComboBox : UserControl
    {
        #region Variables
        /// <summary>
        /// Nodes bound to the inner combo box: when ItemsSource has items, the first node is
        /// "Tous", followed by one node per key in dictionary order.
        /// </summary>
        ObservableCollection<Node> _nodeList;

        #endregion

        #region Constructor
        public MultiSelectComboBox()
        {
            InitializeComponent();
            // The same collection instance is kept for the control's lifetime and is only cleared
            // and refilled, so the inner combo box always binds to one list.
            _nodeList = new ObservableCollection<Node>();
        }
        #endregion

        #region ItemsSource

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register
                ("ItemsSource", typeof(Dictionary<string, object>),
                typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnItemsSourceChanged)));

        public Dictionary<string,object> ItemsSource
        {
            get { return (Dictionary<string,object>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Changing ItemsSource rebuilds every node, then checks again those in SelectedItems and
        /// refreshes the text.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var multiSelectCombo = (MultiSelectComboBox)d;
            multiSelectCombo.DisplayInControl();
            multiSelectCombo.SelectNodes();
            multiSelectCombo.SetText();
        }
        #endregion

        #region MultiSelect
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register
                ("SelectedItems", typeof(Dictionary<string, object>),
                typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemsChanged)));

        public Dictionary<string, object> SelectedItems
        {
            get { return (Dictionary<string, object>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MultiSelectComboBox multiSelectCombo = (MultiSelectComboBox)d;
            multiSelectCombo.SelectNodes();
            multiSelectCombo.SetText();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = (CheckBox)sender;
            // The select-all box is recognised by its displayed text, and its state is copied to
            // every node, itself included.
            if (checkbox.Content.ToString() == "Tous")
            {
                foreach (var item in _nodeList)
                {
                    item.IsSelected = checkbox.IsChecked.Value;
                }
            }
            else
            {
                // Counts the checked real items; "Tous" is checked only when that count equals all
                // nodes minus the select-all one, so 3 of 3 items checks it and 2 of 3 clears it.
                var count = 0;
                foreach (var item in _nodeList)
                {
                    if (item.IsSelected && item.Title != "Tous")
                        count++;
                }
                var allitem = _nodeList.FirstOrDefault(i => i.Title == "Tous");
                allitem.IsSelected = count == _nodeList.Count -1;
                
            }
            // SetSelectedItems assigns a new dictionary, which raises OnSelectedItemsChanged and
            // runs SelectNodes and SetText again before the SetText below.
            SetSelectedItems();
            SetText();
        }

       
        /// <summary>
        /// Entries missing from SelectedItems are unchecked and unknown keys are ignored; "Tous" is
        /// checked only when every real item is.
        /// </summary>
        private void SelectNodes()
        {
            // A null SelectedItems leaves the current checks untouched rather than clearing them.
            if (SelectedItems == null)
                return;
            foreach (var item in _nodeList)
            {
                item.IsSelected = false;
            }
            foreach (var keyValue in SelectedItems)
            {
                var node = _nodeList.FirstOrDefault(i => i.Title == keyValue.Key);
                if (node != null)
                {
                    node.IsSelected = true;
                }
            }
            var allitem = _nodeList.FirstOrDefault(i => i.Title == "Tous");
            if (allitem != null)
            {
                allitem.IsSelected = _nodeList.Count(i => i.IsSelected) == _nodeList.Count - 1;
            }
        }

        private void SetSelectedItems()
        {
            var items = new Dictionary<string,object>();
            foreach (var item in _nodeList)
            {
                // Values are looked up again in ItemsSource by title, so each one is the source's
                // object for that key; the Count check skips the lookup when the source is empty.
                if (item.IsSelected && item.Title !="Tous" && ItemsSource.Count>0)
                {
                    items.Add(item.Title, ItemsSource[item.Title]);
                }
            }
            SelectedItems = items;
        }

        #endregion

        #region Helper Functions
        private void DisplayInControl()
        {
            _nodeList.Clear();
            // A null source leaves an empty list, and "Tous" is added only when there is at least
            // one key, so an empty dictionary shows no entries.
            if (ItemsSource == null)
                return;
            if(ItemsSource.Count>0)
            _nodeList.Add(new Node("Tous"));
            foreach (var keyValue in ItemsSource)
            {
                var node = new Node(keyValue.Key);
                
                _nodeList.Add(node);
            }
            MultiSelectCombo.ItemsSource = _nodeList;
        }

        #endregion

        #region Text

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register
                ("Text", typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty DefaultTextProperty =
            DependencyProperty.Register
                ("DefaultText", typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));
        
        public string DefaultText
        {
            get { return (string)GetValue(DefaultTextProperty); }
            set { SetValue(DefaultTextProperty, value); }
        }

        private void SetText()
        {
            // With SelectedItems null, Text is left as it is and falls back to DefaultText only if
            // empty.
            if (SelectedItems != null)
            {
                var sb = new StringBuilder();
                foreach (var node in _nodeList)
                {

                    // A checked "Tous" replaces whatever was gathered and stops the loop, so the
                    // text reads "Tous" instead of the full list.
                    if (node.IsSelected && node.Title == "Tous")
                    {
                        sb = new StringBuilder();
                        sb.Append("Tous");
                        break;
                    }
                    if (node.IsSelected && node.Title != "Tous")
                    {
                        sb.Append(node.Title);
                        sb.Append(',');
                    }
                }
                // Removes the trailing comma, so checked A and B give "A,B".
                Text = sb.ToString().TrimEnd(new char[] { ',' });
            }
            // With nothing checked the text is empty and DefaultText is shown instead.
            if (string.IsNullOrEmpty(Text))
                Text = DefaultText;
        } 
        #endregion
    }

    #region Node
    /// <summary>
    /// One check-box entry. Both setters raise PropertyChanged on every assignment, even when the
    /// value is unchanged, so bound check boxes follow changes made in code.
    /// </summary>
    class Node : INotifyPropertyChanged
    {
        string _title;

        bool _isSelected;

        public Node(string title)
        {
            Title = title;
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this,
                  new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    #endregion
}
