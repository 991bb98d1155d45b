using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RTX64Console.Windows.Find
{
    public partial class FindWindow : Window, INotifyPropertyChanged
    {
        private MainWindow _parent;
        private bool _canFindNext;
        /// <summary>
        /// Index of the current match in the main text, or -1 after a failed search. Forward search
        /// resumes one past it; reverse search resumes before it.
        /// </summary>
        private int _lastKnownPosition;

        private readonly SolidColorBrush PastelRed = new SolidColorBrush(
            Color.FromArgb(250, 250, 160, 160));
        private readonly SolidColorBrush White = new SolidColorBrush(Colors.White);

        /// <summary>
        /// Starts case-insensitive to match the unchecked Match case box. The checkbox handlers
        /// switch it.
        /// </summary>
        public StringComparison stringComparisonType = StringComparison.CurrentCultureIgnoreCase;

        public FindWindow()
        {
            // Must be created after the application's main window is a MainWindow, otherwise
            // construction throws.
            _parent = Application.Current.MainWindow as MainWindow;
            if (_parent == null)
            {
                throw new Exception("Find window is orphaned!");
            }

            IsClosed = false;
            Topmost = true;
            InitializeComponent();
            // OnClosed removes both handlers, however the window is closed.
            ClearTextEventHandler.ClearTextEvent += handleClearTextEvent;
            _parent.MainTextbox.TextChanged += MainTextbox_TextChanged;
        }

        /// <summary>
        /// Find the position of the find textbox text in the main textbox's text
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainTextbox_TextChanged(object sender, EventArgs e)
        {
            /* If the position is not found but a the find text box hasn't been submitted yet */
            if (_lastKnownPosition == -1 && !_canFindNext)
            {
                _lastKnownPosition = _parent.MainTextbox.Text.IndexOf(FindTextBox.Text, stringComparisonType);
                /* If it IS found now that we look for it again */
                if (_lastKnownPosition != -1 && !string.IsNullOrWhiteSpace(FindTextBox.Text))
                {
                    _parent.MainTextbox.Select(_lastKnownPosition, FindTextBox.Text.Length);
                    FindTextBox.Focus();
                    FindTextBox.Background = White;
                    FindButton_CanExecute = true;
                }
            }
            else
            {
                _parent.MainTextbox.Focus();
                _parent.MainTextbox.Select(_lastKnownPosition, FindTextBox.Text.Length);
            }
        }

        /// <summary>
        /// Sees if this window is closed
        /// </summary>
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Cleanup function for when the window is closed
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _parent.MainTextbox.TextChanged -= MainTextbox_TextChanged;
            ClearTextEventHandler.ClearTextEvent -= handleClearTextEvent;
            IsClosed = true;
        }

        /// <summary>
        /// Occurs when an observable property is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Function executed when a property is changeed
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Sees if the find textbox content is valid (Non-empty)
        /// </summary>
        public bool FindButton_CanExecute
        {
            get { return _canFindNext; }
            set
            {
                _canFindNext = value;
                this.OnPropertyChanged("FindButton_CanExecute");
            }
        }

        /// <summary>
        /// Execute the search of the find textbox content when it changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FindText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateStatusOfTextBox();
        }

        private void UpdateStatusOfTextBox()
        {
            var findString = FindTextBox.Text;
            // If the selection already equals the find text under the current comparison, keep the
            // current position. Otherwise typing or toggling case would jump back to the first
            // occurrence.
            if (!string.IsNullOrWhiteSpace(findString) &&
                string.Compare(_parent.MainTextbox.SelectedText, findString, stringComparisonType) == 0)
            {
                return;
            }
            // Blank or whitespace-only text is neither red nor searchable.
            if (string.IsNullOrWhiteSpace(findString))
            {
                FindTextBox.Background = White;
                FindButton_CanExecute = false;
            }
            else
            {
                // A changed find text always restarts from the first occurrence.
                _lastKnownPosition = _parent.MainTextbox.Text.IndexOf(findString, stringComparisonType);
                if (_lastKnownPosition != -1)
                {
                    // The main textbox is focused so the selection shows, then focus goes back so
                    // typing continues in the find box.
                    _parent.MainTextbox.Focus();
                    _parent.MainTextbox.Select(_lastKnownPosition, findString.Length);
                    FindTextBox.Focus();
                    FindTextBox.Background = White;
                    FindButton_CanExecute = true;
                }
                else
                {
                    // A red background marks text with no occurrence, and Find Next stays disabled
                    // until it appears.
                    FindTextBox.Background = PastelRed;
                    FindButton_CanExecute = false;
                    FindTextBox.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Semi-generic function so that when the 'Find Next' button or the Enter key is pressed the same operation is perfromed.
        /// </summary>
        internal void FindNextInstanceOfWord()
        {
            if (FindButton_CanExecute)
            {
                var currentText = FindTextBox.Text;
                // Reverse needs a match ending at or before index position-1. With the current
                // match at 20 and "ab", the next one starts at 18 or earlier. At position 0 or -1
                // it goes straight to the wrap branch, with no negative start index.
                if (ReverseSearchCheckBox.IsChecked == true)
                    _lastKnownPosition = _lastKnownPosition > 0
                        ? _parent.MainTextbox.Text.LastIndexOf(
                            currentText,
                            _lastKnownPosition - 1,
                            stringComparisonType)
                        : -1;
                else
                    _lastKnownPosition = _parent.MainTextbox.Text.IndexOf(
                        currentText,
                        _lastKnownPosition + 1,
                        stringComparisonType);
                if (_lastKnownPosition != -1)
                {
                    // Queued on the dispatcher, so the selection happens after the current click
                    // or key handling. The delegate reads the field when it runs, not when queued.
                    _parent.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                    {
                        _parent.MainTextbox.Select(_lastKnownPosition, currentText.Length);
                        _parent.MainTextbox.ScrollToCaret();
                        _parent.Focus();
                    });
                }
                else
                {
                    // The message box shows before wrapping. If the text no longer contains the
                    // search string, nothing is selected, the position stays -1 and Find Next is
                    // disabled until the text appears again.
                    if (ReverseSearchCheckBox.IsChecked == true)
                    {
                        MessageBox.Show(
                            "There were no more instances of \"" + currentText + "\" found.\nSearching from bottom of document.",
                            "Text not found");
                        // Wrapping backward scans from the very end of the text.
                        _lastKnownPosition = _parent.MainTextbox.Text.Length;
                        _lastKnownPosition = _parent.MainTextbox.Text.LastIndexOf(
                            currentText,
                            _lastKnownPosition,
                            stringComparisonType);
                        if (_lastKnownPosition != -1)
                        {
                            _parent.MainTextbox.Select(_lastKnownPosition, currentText.Length);
                            _parent.MainTextbox.ScrollToCaret();
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            "There were no more instances of \"" + currentText + "\" found.\nSearching from top of document.",
                            "Text not found");
                        _lastKnownPosition = _parent.MainTextbox.Text.IndexOf(currentText, 0, stringComparisonType);
                        if (_lastKnownPosition != -1)
                        {
                            _parent.MainTextbox.Select(_lastKnownPosition, currentText.Length);
                            _parent.MainTextbox.ScrollToCaret();
                        }
                    }
                    if (_lastKnownPosition == -1)
                    {
                        FindButton_CanExecute = false;
                    }
                }
                _parent.Focus();
            }
        }

        /// <summary>
        /// Execute the 'Find Next' button function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FindButton_Click(object sender, RoutedEventArgs e)
        {
            FindNextInstanceOfWord();
        }

        /// <summary>
        /// Execute the 'Find Next' button function by clicking enter in the find textbox
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase so the find textbox never receives Return. Blank text
            // lets Enter pass through unhandled.
            if (e.Key.Equals(Key.Return))
            {
                if (!string.IsNullOrWhiteSpace(FindTextBox.Text))
                {
                    e.Handled = true;
                    FindNextInstanceOfWord();
                }
            }
        }

        /// <summary>
        /// When focused highlight the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_GotFocus(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1.0f;
        }

        /// <summary>
        /// When lost focus hide the window partially
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0.5f;
        }

        /// <summary>
        /// Cancel button function closes the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// When the clear text event happens execute this
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void handleClearTextEvent(object sender, EventArgs e)
        {
            // The cleared text invalidates the old index, so Find Next is disabled until a new
            // match is found.
            FindButton_CanExecute = false;
            _lastKnownPosition = -1;
        }

        /// <summary>
        /// Control the keyboard search functionality of this window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FindWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only Alt alone counts; Alt+Shift or Alt+Ctrl are ignored.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                switch (key)
                {
                    case Key.Escape:
                        e.Handled = true;
                        CancelButton_Click(sender, e);
                        break;
                    case Key.Enter:
                        e.Handled = true;
                        FindButton_Click(sender, e);
                        break;

                    // Match Case
                    case Key.A:
                        e.Handled = true;
                        // Toggling fires the Checked or Unchecked handler, which re-runs the
                        // search under the new case rule.
                        MatchCaseCheckBox.IsChecked = !MatchCaseCheckBox.IsChecked;
                        break;

                    // Reverse Search
                    case Key.E:
                        e.Handled = true;
                        // Reverse search has no change handlers; the new direction applies on the
                        // next Find Next.
                        ReverseSearchCheckBox.IsChecked = !ReverseSearchCheckBox.IsChecked;
                        break;
                }
            }
        }

        /// <summary>
        /// Execute case sensitive search
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MatchCaseCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            stringComparisonType = StringComparison.CurrentCulture;
            // Re-check with the new comparison so the background and button reflect whether the
            // text still matches.
            UpdateStatusOfTextBox();
        }

        /// <summary>
        /// Execute case insensitive search
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MatchCaseCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            stringComparisonType = StringComparison.CurrentCultureIgnoreCase;
            UpdateStatusOfTextBox();
        }
    }
}
