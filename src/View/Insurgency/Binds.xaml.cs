/*
 * Captures a key, mouse button or wheel movement in an editing text box and writes its
 * console-style name, such as KP_INS or MOUSE4, into the Key of the Bind selected in the DataGrid.
 * Choosing a combo box item writes that item's Tag into the same Bind's Cmd. Each handler acts on
 * DataGrid.SelectedItem, so a row must be selected before input arrives. OnComboBoxDropDown sets
 * the DropDownOpen flag, and OnPreviewMouseWheel reads it to decide whether wheel scrolling goes
 * to the parent or is left to an open dropdown. The DataContext is a BindsViewModel resolved from
 * Ioc.Default.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model;
using Selveza.ViewModel.Insurgency;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selveza.View.Insurgency
{
    /// <summary>
    /// Binds.xaml 的交互逻辑
    /// </summary>
    public partial class Binds : UserControl
    {
        //标记
        private bool DropDownOpen = false;

        public Binds()
        {
            InitializeComponent();
            // The view model comes from the shared Ioc.Default container rather than being
            // constructed here, so the container's BindsViewModel registration decides which
            // instance this control gets.
            DataContext = Ioc.Default.GetService<BindsViewModel>();
        }

        /// <summary>
        /// Maps a WPF key to its bind name in two passes. Keys with fixed names are matched in the
        /// first switch, and the event ends there. Any other key first gets its own uppercased enum
        /// name. Because WPF reports keys pressed with Alt as Key.System, the second switch then
        /// reads e.SystemKey to replace that placeholder name.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Stays true when the first switch found a fixed name or deliberately ignored the key;
            // only the default branch clears it, which sends the event on to the SystemKey check.
            bool handle = true;
            switch (e.Key)
            {
                // Top-row digits map to their plain character, while the numeric keypad below maps
                // to KP_ names instead, e.g. NumPad0 gives KP_INS and NumPad5 gives KP_5.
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
                // Oem3 is the backtick/tilde key on a US layout and is stored as the backtick
                // character.
                case Key.Oem3:
                    (DataGrid.SelectedItem as Bind).Key = "`";
                    break;
                case Key.Scroll:
                    (DataGrid.SelectedItem as Bind).Key = "SCROLLLOCKTOGGLE";
                    break;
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
                case Key.OemMinus:
                    (DataGrid.SelectedItem as Bind).Key = "-";
                    break;
                case Key.OemPlus:
                    (DataGrid.SelectedItem as Bind).Key = "=";
                    break;
                case Key.Oem4:
                    (DataGrid.SelectedItem as Bind).Key = "[";
                    break;
                case Key.Oem6:
                    (DataGrid.SelectedItem as Bind).Key = "]";
                    break;
                // Oem5 and OemBackslash both store a single backslash; the string literal is
                // escaped.
                case Key.Oem5:
                case Key.OemBackslash:
                    (DataGrid.SelectedItem as Bind).Key = "\\";
                    break;
                // The semicolon is written as the word SEMICOLON, unlike the other punctuation,
                // which is stored as its character.
                case Key.Oem1:
                    (DataGrid.SelectedItem as Bind).Key = "SEMICOLON";
                    break;
                case Key.Oem7:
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
                // Left and right modifiers get distinct names, e.g. LeftShift gives SHIFT and
                // RightShift gives RSHIFT.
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
                // Windows keys leave Key unchanged but still count as handled, so they are
                // swallowed without rebinding.
                case Key.LWin:
                    break;
                case Key.RWin:
                    break;
                // Any other key, e.g. A or F5, is stored under its uppercased enum name ("A",
                // "F5"); for an Alt combination this writes "SYSTEM", which the second switch then
                // overwrites.
                default:
                    (DataGrid.SelectedItem as Bind).Key = e.Key.ToString().ToUpper();
                    handle = false;
                    break;
            }
            // Returning here skips the SystemKey pass for every key matched in the first switch.
            if (handle)
            {
                e.Handled = true;
                return;
            }
            // Only reached from the default branch. SystemKey is None for an ordinary key, so
            // pressing A keeps the "A" already written.
            switch (e.SystemKey)
            {
                // None and the Windows keys keep the name the first switch already wrote.
                case Key.None:
                case Key.LWin:
                case Key.RWin:
                    break;
                // Modifiers arriving as system keys get the same names as in the first switch,
                // e.g. RightAlt gives RALT.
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
                // Any other system key is stored by name, e.g. Alt+F4 leaves SystemKey F4 and so
                // Key "F4", replacing "SYSTEM".
                default:
                    (DataGrid.SelectedItem as Bind).Key = e.SystemKey.ToString().ToUpper();
                    break;
            }
            // Marking the event handled keeps the text box from also taking the typed character,
            // so only the mapped name ends up in Key.
            e.Handled = true;
        }

        //MOUSE
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The five WPF mouse buttons map to MOUSE1 through MOUSE5 in the order left, right,
            // middle, XButton1, XButton2; any other ChangedButton leaves Key unchanged.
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
            }else if (e.ChangedButton == MouseButton.XButton1)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE4";
            }else if (e.ChangedButton == MouseButton.XButton2)
            {
                (DataGrid.SelectedItem as Bind).Key = "MOUSE5";
            }
            // The click is marked handled either way, so it does not go on to the text box's own
            // mouse handling.
            e.Handled = true;
        }

        //MWHEELUP
        private void TextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of Delta counts: one notch up (+120) gives MWHEELUP, while a negative
            // delta, or zero, gives MWHEELDOWN.
            if (e.Delta > 0)
            {
                (DataGrid.SelectedItem as Bind).Key = "MWHEELUP";
            }
            else
            {
                (DataGrid.SelectedItem as Bind).Key = "MWHEELDOWN";
            }
            // Marking the preview event handled stops the wheel from also scrolling the grid while
            // a bind is being captured.
            e.Handled = true;
        }

        //下拉框展开时 阻止事件冒泡
        private void OnComboBoxDropDown(object sender, EventArgs e)
        {
            // Copies IsDropDownOpen at the moment the event fires, so the same handler leaves the
            // flag true after opening and false after closing.
            DropDownOpen = (sender as ComboBox).IsDropDownOpen;
        }

        //DataGrid 滚动时 将事件交给父元素处理
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // While a dropdown is open, the wheel is left alone so the list can scroll; an event
            // already marked handled is also left as is.
            if (!DropDownOpen && !e.Handled)
            {
                // Handling the original event stops the grid from scrolling itself.
                e.Handled = true;
                // Without a UIElement parent, the wheel event is simply swallowed.
                if ((sender as Control).Parent is UIElement uiElement)
                {
                    // Builds a fresh bubbling MouseWheel event with the same device, timestamp and
                    // delta; Source is the grid, so parent handlers see where it came from.
                    var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = MouseWheelEvent,
                        Source = sender
                    };
                    // Raised on the parent, the event bubbles upward so an enclosing scroll
                    // container can scroll instead.
                    uiElement.RaiseEvent(eventArg);
                }
            }
        }

        //更新模型绑定的cmd
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No added item means nothing new was chosen, so Cmd stays as is; otherwise the Tag
            // string of the first added ComboBoxItem becomes the selected Bind's Cmd.
            if (e.AddedItems.Count == 0)//通过滚轮滚动
                return;
            (DataGrid.SelectedItem as Bind).Cmd = (e.AddedItems[0] as ComboBoxItem).Tag as string;
        }
    }
}
