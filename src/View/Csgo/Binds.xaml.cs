/*
 * Code-behind for an editor of key bindings: the view model comes from the shared container, and
 * each handler writes into the Bind row the DataGrid has selected. Keys, mouse buttons and wheel
 * turns over a capture text box are turned into upper-case console key names and stored in the
 * row's Key. A combo box choice stores its item's Tag in the row's Cmd. A boolean set by the combo
 * box drop-down events decides whether a wheel turn over a control goes up to its parent, so the
 * page scrolls instead of a closed combo box changing its value.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model;
using Selveza.ViewModel.Csgo;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selveza.View.Csgo
{
    /// <summary>
    /// Binds.xaml 的交互逻辑
    /// </summary>
    public partial class Binds : UserControl
    {
        /// <summary>
        /// InitializeComponent runs first so that the named DataGrid the handlers read exists; the
        /// DataContext is a BindsViewModel resolved from the default Ioc container, not created
        /// here.
        /// </summary>
        public Binds()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<BindsViewModel>();
        }

        /// <summary>
        /// Last drop-down state reported by any combo box wired to OnComboBoxDropDown;
        /// OnPreviewMouseWheel reads it to leave the wheel to an open list. One field is shared by
        /// every such combo box.
        /// </summary>
        private bool DropDownOpen = false;

        /// <summary>
        /// Turns a key press into the selected row's Key and marks the event handled, so the text
        /// box never receives the typed character. Keys with a fixed name in the first switch end
        /// there; any other key first gets its enum name upper-cased and then goes through the
        /// second switch on SystemKey.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Stays true for every key the first switch names, the Windows keys included; only the
            // default branch clears it.
            bool isKeyClick = true;

            switch (e.Key)
            {
                // Top-row digits map to the bare digit while the number pad maps to KP_ names, so
                // D5 gives "5" and NumPad5 gives "KP_5".
                case Key.D0:
                    (DataGrid.SelectedItem as Bind).Key = "0";
                    break;
                case Key.D1:
                    (DataGrid.SelectedItem as Bind).Key = "1";
                    break;
                case Key.D2:
                    (DataGrid.SelectedItem as Bind).Key = "2";
                    break;
                case Key.D3:
                    (DataGrid.SelectedItem as Bind).Key = "3";
                    break;
                case Key.D4:
                    (DataGrid.SelectedItem as Bind).Key = "4";
                    break;
                case Key.D5:
                    (DataGrid.SelectedItem as Bind).Key = "5";
                    break;
                case Key.D6:
                    (DataGrid.SelectedItem as Bind).Key = "6";
                    break;
                case Key.D7:
                    (DataGrid.SelectedItem as Bind).Key = "7";
                    break;
                case Key.D8:
                    (DataGrid.SelectedItem as Bind).Key = "8";
                    break;
                case Key.D9:
                    (DataGrid.SelectedItem as Bind).Key = "9";
                    break;

                case Key.OemTilde:
                    (DataGrid.SelectedItem as Bind).Key = "`";
                    break;
                case Key.Scroll:
                    (DataGrid.SelectedItem as Bind).Key = "SCROLLLOCKTOGGLE";
                    break;

                // number pad
                case Key.NumPad0:
                    (DataGrid.SelectedItem as Bind).Key = "KP_INS";
                    break;
                case Key.NumPad1:
                    (DataGrid.SelectedItem as Bind).Key = "KP_END";
                    break;
                case Key.NumPad2:
                    (DataGrid.SelectedItem as Bind).Key = "KP_DOWNARROW";
                    break;
                case Key.NumPad3:
                    (DataGrid.SelectedItem as Bind).Key = "KP_PGDN";
                    break;
                case Key.NumPad4:
                    (DataGrid.SelectedItem as Bind).Key = "KP_LEFTARROW";
                    break;
                case Key.NumPad5:
                    (DataGrid.SelectedItem as Bind).Key = "KP_5";
                    break;
                case Key.NumPad6:
                    (DataGrid.SelectedItem as Bind).Key = "KP_RIGHTARROW";
                    break;
                case Key.NumPad7:
                    (DataGrid.SelectedItem as Bind).Key = "KP_HOME";
                    break;
                case Key.NumPad8:
                    (DataGrid.SelectedItem as Bind).Key = "KP_UPARROW";
                    break;
                case Key.NumPad9:
                    (DataGrid.SelectedItem as Bind).Key = "KP_PGUP";
                    break;
                case Key.Decimal:
                    (DataGrid.SelectedItem as Bind).Key = "KP_DEL";
                    break;
                case Key.Divide:
                    (DataGrid.SelectedItem as Bind).Key = "KP_SLASH";
                    break;
                case Key.Multiply:
                    (DataGrid.SelectedItem as Bind).Key = "KP_MULTIPLY";
                    break;
                case Key.Subtract:
                    (DataGrid.SelectedItem as Bind).Key = "KP_MINUS";
                    break;
                case Key.Add:
                    (DataGrid.SelectedItem as Bind).Key = "KP_PLUS";
                    break;

                // Navigation
                case Key.Insert:
                    (DataGrid.SelectedItem as Bind).Key = "INS";
                    break;
                case Key.Delete:
                    (DataGrid.SelectedItem as Bind).Key = "DEL";
                    break;
                case Key.Home:
                    (DataGrid.SelectedItem as Bind).Key = "HOME";
                    break;
                case Key.End:
                    (DataGrid.SelectedItem as Bind).Key = "END";
                    break;
                case Key.PageUp:
                    (DataGrid.SelectedItem as Bind).Key = "PGUP";
                    break;
                case Key.PageDown:
                    (DataGrid.SelectedItem as Bind).Key = "PGDN";
                    break;

                // arrows
                case Key.Up:
                    (DataGrid.SelectedItem as Bind).Key = "UPARROW";
                    break;
                case Key.Left:
                    (DataGrid.SelectedItem as Bind).Key = "LEFTARROW";
                    break;
                case Key.Down:
                    (DataGrid.SelectedItem as Bind).Key = "DOWNARROW";
                    break;
                case Key.Right:
                    (DataGrid.SelectedItem as Bind).Key = "RIGHTARROW";
                    break;

                // punctuation
                case Key.OemMinus:
                    (DataGrid.SelectedItem as Bind).Key = "-";
                    break;
                case Key.OemPlus:
                    (DataGrid.SelectedItem as Bind).Key = "=";
                    break;
                case Key.OemOpenBrackets:
                    (DataGrid.SelectedItem as Bind).Key = "[";
                    break;
                case Key.OemCloseBrackets:
                    (DataGrid.SelectedItem as Bind).Key = "]";
                    break;
                // OemPipe and OemBackslash both yield a single backslash character.
                case Key.OemPipe:
                case Key.OemBackslash:
                    (DataGrid.SelectedItem as Bind).Key = "\\";
                    break;
                // The semicolon is stored as a word instead of the character, unlike the other
                // punctuation here.
                case Key.OemSemicolon:
                    (DataGrid.SelectedItem as Bind).Key = "SEMICOLON";
                    break;
                case Key.OemQuotes:
                    (DataGrid.SelectedItem as Bind).Key = "'";
                    break;
                case Key.OemComma:
                    (DataGrid.SelectedItem as Bind).Key = ",";
                    break;
                case Key.OemPeriod:
                    (DataGrid.SelectedItem as Bind).Key = ".";
                    break;
                case Key.OemQuestion:
                    (DataGrid.SelectedItem as Bind).Key = "/";
                    break;

                // general misc
                case Key.Back:
                    (DataGrid.SelectedItem as Bind).Key = "BACKSPACE";
                    break;
                case Key.Tab:
                    (DataGrid.SelectedItem as Bind).Key = "TAB";
                    break;
                case Key.Enter:
                    (DataGrid.SelectedItem as Bind).Key = "ENTER";
                    break;
                case Key.CapsLock:
                    (DataGrid.SelectedItem as Bind).Key = "CAPSLOCKTOGGLE";
                    break;
                case Key.LeftShift:
                    (DataGrid.SelectedItem as Bind).Key = "SHIFT";
                    break;
                case Key.RightShift:
                    (DataGrid.SelectedItem as Bind).Key = "RSHIFT";
                    break;
                case Key.LeftCtrl:
                    (DataGrid.SelectedItem as Bind).Key = "CTRL";
                    break;
                case Key.RightCtrl:
                    (DataGrid.SelectedItem as Bind).Key = "RCTRL";
                    break;
                case Key.LeftAlt:
                    (DataGrid.SelectedItem as Bind).Key = "ALT";
                    break;
                case Key.RightAlt:
                    (DataGrid.SelectedItem as Bind).Key = "RALT";
                    break;
                // Windows keys hit a bare break: isKeyClick stays true, so the event is handled
                // and the row keeps its previous key.
                case Key.LWin:
                case Key.RWin:
                    break;
                // Unlisted keys use the enum name, so Key.A gives "A" and Key.F5 gives "F5"; the
                // second switch may then overwrite it.
                default:
                    (DataGrid.SelectedItem as Bind).Key = e.Key.ToString().ToUpper();
                    isKeyClick = false;
                    break;
            }
            if (isKeyClick)
            {
                e.Handled = true;
                return;
            }

            // WPF reports keys pressed with Alt, and F10, as Key.System, so the default above
            // wrote "SYSTEM" and the real key is read here from SystemKey. Alt alone ends as
            // "ALT", and Alt+F4 arrives as Key.System with SystemKey F4 and ends as "F4".
            switch (e.SystemKey)
            {
                case Key.LWin:
                case Key.RWin:
                // None is the SystemKey of every ordinary key, so the enum name written by the
                // first switch stands.
                case Key.None:
                    break;
                case Key.LeftShift:
                    (DataGrid.SelectedItem as Bind).Key = "SHIFT";
                    break;
                case Key.RightShift:
                    (DataGrid.SelectedItem as Bind).Key = "RSHIFT";
                    break;
                case Key.LeftCtrl:
                    (DataGrid.SelectedItem as Bind).Key = "CTRL";
                    break;
                case Key.RightCtrl:
                    (DataGrid.SelectedItem as Bind).Key = "RCTRL";
                    break;
                case Key.LeftAlt:
                    (DataGrid.SelectedItem as Bind).Key = "ALT";
                    break;
                case Key.RightAlt:
                    (DataGrid.SelectedItem as Bind).Key = "RALT";
                    break;
                default:
                    (DataGrid.SelectedItem as Bind).Key = e.SystemKey.ToString().ToUpper();
                    break;
            }

            // Handled in every path, so no key press reaches the text box as typed input.
            e.Handled = true;
        }

        /// <summary>
        /// Maps the pressed mouse button to MOUSE1 to MOUSE5 in left, right, middle, X1, X2 order.
        /// Any other button leaves the row unchanged, but the event is still handled so the click
        /// does not reach the text box.
        /// </summary>
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE1";
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE2";
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE3";
            }
            else if (e.ChangedButton == MouseButton.XButton1)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE4";
            }
            else if (e.ChangedButton == MouseButton.XButton2)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE5";
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs in the preview stage and marks the event handled, so the grid and scroll viewers
        /// around the box do not scroll. Any positive Delta gives MWHEELUP; zero and negative both
        /// give MWHEELDOWN.
        /// </summary>
        private void TextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                (DataGrid.SelectedItem as Bind).Key = "MWHEELUP";
            }
            else
            {
                (DataGrid.SelectedItem as Bind).Key = "MWHEELDOWN";
            }

            e.Handled = true;
        }

        /// <summary>
        /// Copies the sender's current IsDropDownOpen, so the same handler works whether it is
        /// wired to the opening or the closing event.
        /// </summary>
        private void OnComboBoxDropDown(object sender, EventArgs e)
        {
            DropDownOpen = (sender as ComboBox).IsDropDownOpen;
        }

        /// <summary>
        /// While no drop-down is open, the wheel over a control is taken here and raised again as a
        /// new MouseWheel event on its logical parent. An enclosing scroll viewer then scrolls the
        /// page instead of the closed combo box stepping through its items.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Events another handler already consumed are left alone, as is everything while a
            // list is open so the wheel scrolls that list.
            if (DropDownOpen || e.Handled)
            {
                return;
            }

            // The original is marked handled before the copy is raised, so the control itself
            // never acts on it; the copy keeps the device, timestamp and Delta.
            e.Handled = true;
            // Parent is the logical parent; when it is missing or not a UIElement, ancestor is
            // null and the wheel turn is simply swallowed.
            var ancestor = (sender as Control).Parent as UIElement;
            ancestor?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            });
        }

        /// <summary>
        /// Stores the Tag of the newly chosen entry as the selected row's Cmd, so the combo box
        /// entries must be ComboBoxItem elements carrying the command text in Tag.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes items, such as clearing the selection, adds nothing and
            // leaves Cmd unchanged.
            if (e.AddedItems.Count == 0) return;

            (DataGrid.SelectedItem as Bind).Cmd = (e.AddedItems[0] as ComboBoxItem).Tag as string;
        }
    }
}
