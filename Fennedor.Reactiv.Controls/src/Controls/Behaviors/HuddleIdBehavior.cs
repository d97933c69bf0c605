/*
 * Restricts a TextBox to an ID of at most 13 ASCII digits, shown in dash-separated groups counted
 * from the right, such as 123-456-789-0123. Each edit path (typed text, paste, Backspace, Delete
 * and Ctrl+X) is cancelled and rebuilt the same way. The would-be text is stripped to digits,
 * regrouped by DisplayFormat and written back, with the caret placed after the same number of
 * digits it followed before. DigitsBefore and NthDigitIndex carry the caret across the reformat,
 * since dash positions shift as the digit count changes. Existing text is normalised once on
 * Loaded, and read-only boxes are left to the TextBox's own handling.
 */
using Microsoft.Xaml.Behaviors;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fennedor.Reactiv.Controls.Behaviors
{
    public class HuddleIdBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Upper bound on stored digits, checked on load and on every insert; dashes are not
        /// counted.
        /// </summary>
        private const int MAX_DIGITS = 13;

        #region Window Events

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.PreviewTextInput += AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown += AssociatedObject_PreviewKeyDown;
            // Paste arrives through DataObject's pasting event rather than the key or text-input
            // handlers, so it needs its own hook to be validated and reformatted.
            DataObject.AddPastingHandler(AssociatedObject, Pasting);
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            AssociatedObject.PreviewTextInput -= AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown -= AssociatedObject_PreviewKeyDown;
            DataObject.RemovePastingHandler(AssociatedObject, Pasting);
            base.OnDetaching();
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            // Dashes are dropped here, and any other non-digit character makes StripSeparators
            // return null, which clears the box below.
            string text = StripSeparators(AssociatedObject.Text);
            if (text == null || text.Length > MAX_DIGITS)
            {
                // Since this is an optional thing anyways let's just clear it out to make it valid and not cause problems
                AssociatedObject.Text = string.Empty;
                return;
            }
            // Regroups valid text, so "1234567890" becomes "123-456-7890".
            AssociatedObject.Text = DisplayFormat(text);
        }

        private void AssociatedObject_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (AssociatedObject.IsReadOnly)
                return;

            // These keys do not reach PreviewTextInput, so they are handled here; each handled
            // case sets Handled first so the TextBox never applies its own edit.
            switch (e.Key)
            {
                // Space is swallowed outright, so it can never enter the ID.
                case Key.Space:
                    e.Handled = true;
                    break;
                case Key.Back:
                    e.Handled = true;
                    Backspace();
                    break;
                case Key.Delete:
                    e.Handled = true;
                    Delete();
                    break;
                case Key.X:
                    // The exact comparison matches Ctrl+X only, not Ctrl+Shift+X. Handled is set
                    // even with no selection, so a bare Ctrl+X does nothing at all.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        e.Handled = true;
                        Cut();
                    }
                    break;
            }
        }

        private void Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (AssociatedObject.IsReadOnly)
                return;

            // If the data being pasted isn't text, we won't allow it
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var data = e.DataObject.GetData(typeof(string)) as string;

            // And if it doesn't exist we can't allow the paste operation
            if (data == null)
            {
                e.CancelCommand();
                return;
            }

            // Now we strip out any separators to validate the data that's being pasted
            var stripedData = StripSeparators(data);

            // If the string is nullOrEmpty or can't be converted to a number that's acceptable we will cancel
            if (string.IsNullOrEmpty(stripedData))
            {
                e.CancelCommand();
                return;
            }

            // Otherwise we'll update the data
            UpdateText(stripedData);
            // The paste is always cancelled. On success UpdateText has already written the
            // formatted text, and when it refuses because the total exceeds 13 digits the box
            // stays unchanged.
            e.CancelCommand();
        }

        #endregion Window Events

        #region Editing Functions

        /// <summary>
        /// Returns the text as it would be after inserting the input at the caret in place of the current selection
        /// </summary>
        private string PreviewInsertText(string input)
        {
            var textbox = AssociatedObject;

            // SelectionStart and SelectionLength are clamped to the current text so Remove never
            // gets a range past the end.
            int start = textbox.SelectionStart;
            if (textbox.Text.Length < start)
                start = textbox.Text.Length;

            var length = textbox.SelectionLength;
            if (textbox.Text.Length < start + length)
                length = textbox.Text.Length - start;

            string newString = textbox.Text.Remove(start, length);

            // The caret is clamped against the shortened string before the insert.
            int index = textbox.CaretIndex;
            if (newString.Length < index)
                index = newString.Length;

            newString = newString.Insert(index, input);
            return newString;
        }

        private void Backspace()
        {
            var textbox = AssociatedObject;
            // With a selection, inserting the empty string removes it and reformats what is left.
            if (textbox.SelectionLength != 0)
            {
                //Replacing the Text of the selection with empty string
                UpdateText("");
                return;
            }

            if (textbox.CaretIndex == 0 || textbox.Text.Length == 0)
                return;

            int index = textbox.CaretIndex - 1;

            // Deleting a '-'
            if (textbox.Text[index] == '-')
            {
                // A dash is not removed; the caret just steps left over it, so the next Backspace
                // deletes the digit before it.
                textbox.CaretIndex = index;
            }
            else
            {
                // Deleting a number
                var elemas = DisplayFormat(GetIdValue(textbox.Text.Remove(index, 1)));
                // Example: "1234-5678" with the caret at 6 deletes '5'. The digits 1234678
                // reformat to "123-4678", and four digits preceded the deleted one, so the caret
                // goes to index 5, just before '6'.
                var newindex = NthDigitIndex(elemas, DigitsBefore(textbox.Text, index));

                // BeginChange and EndChange wrap the text and caret update in one change block.
                textbox.BeginChange();
                textbox.Text = elemas;
                textbox.CaretIndex = newindex;
                textbox.EndChange();
            }
        }

        private void Delete()
        {
            var textbox = AssociatedObject;
            // Delete selected elements
            if (textbox.SelectionLength != 0)
            {
                //Replacing the Text of the selection with empty string
                UpdateText("");
                return;
            }

            // Nothing follows the caret, so there is nothing to delete.
            if (textbox.Text.Length == 0 || textbox.CaretIndex == textbox.Text.Length)
                return; // NOP

            int index = textbox.CaretIndex;

            // Deleting "-" characters 
            if (textbox.Text[index] == '-')
            {
                // A dash at the caret is stepped over rather than removed, mirroring Backspace.
                if (index < textbox.Text.Length)
                    textbox.CaretIndex = index + 1;
            }
            else
            {
                var elemas = DisplayFormat(GetIdValue(textbox.Text.Remove(index, 1)));
                // The caret lands after the digits that preceded the removed one, so it sits in
                // front of the digit that moved into its place.
                var newindex = NthDigitIndex(elemas, DigitsBefore(textbox.Text, index));

                textbox.BeginChange();
                textbox.Text = elemas;
                textbox.CaretIndex = newindex;
                textbox.EndChange();
            }
        }

        private void Cut()
        {
            var textbox = AssociatedObject;
            //Selected text copied to clipboard and then all elements removed
            if (textbox.SelectionLength != 0)
            {
                // Copy runs before the removal, so the clipboard receives the selected text as
                // displayed, dashes included.
                textbox.Copy();
                // Replacing the all elements with empty string
                UpdateText("");
                return;
            }
        }

        #endregion Editing Functions

        #region Utility Functions

        private static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';

        private static string DisplayFormat(string text)
        {
            string formattedText = text;

            // Dashes are inserted from the right: four digits, then groups of three, with each
            // offset counting the dashes already added. For "1234567890123" the steps give
            // "123456789-0123", then "123456-789-0123", then "123-456-789-0123"; everything left
            // of the ten rightmost digits forms the first group.
            if (text.Length > 4)
                formattedText = formattedText.Insert(formattedText.Length - 4, "-");
            if (text.Length > 7)
                formattedText = formattedText.Insert(formattedText.Length - 8, "-");
            if (text.Length > 10)
                formattedText = formattedText.Insert(formattedText.Length - 12, "-");

            return formattedText;
        }

        /// <summary>
        /// Drops every non-digit silently, unlike StripSeparators, which rejects the whole string.
        /// </summary>
        private static string GetIdValue(string displayText)
        {
            StringBuilder stringText = new StringBuilder(displayText.Length);
            foreach (var c in displayText)
            {
                if (IsAsciiDigit(c))
                {
                    stringText.Append(c);
                }
            }
            return stringText.ToString();
        }

        private static string StripSeparators(string text)
        {
            StringBuilder stringText = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                if (IsAsciiDigit(c))
                {
                    stringText.Append(c);
                }
                else if (c != '-')
                {
                    // Any character other than a digit or dash invalidates the whole text; callers
                    // treat null as rejection.
                    return null; // Reject Text
                }
            }
            return stringText.ToString();
        }

        #endregion Utility Functions

        #region Typing Events

        // NOTE: Specific keys dont fire PreviewTextInput, so we need to handle those specifically in the preview key down event
        // The Key.Back and Key.Delete (and others as well) don't fire PreviewTextInput events

        private void AssociatedObject_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (AssociatedObject.IsReadOnly)
                return;

            // All typed text is handled here and re-applied through UpdateText, which drops it
            // unless it is all digits and the result fits in 13 digits.
            e.Handled = true;
            UpdateText(e.Text);
        }

        private bool UpdateText(string insertText)
        {
            // An empty insert passes this check, which is how deleting a selection reuses this
            // method.
            if (insertText.Any(x => !IsAsciiDigit(x)))
                return false;

            var newTextEnd = GetIdValue(PreviewInsertText(insertText));
            if (newTextEnd.Length > MAX_DIGITS)
                return false;

            var rawText = DisplayFormat(newTextEnd);
            var textbox = AssociatedObject;

            var oldtext = textbox.Text;
            var oldCaretIndex = textbox.CaretIndex;
            int newCaretIndex;
            // A caret at the end stays at the end of the reformatted text; otherwise it goes after
            // the digits that preceded it plus the inserted ones. Example: "123-4567" with the
            // caret at 2 and "9" typed becomes "1-293-4567", and 2 + 1 = 3 digits puts the caret
            // at 4, just after the 9.
            if (textbox.CaretIndex == textbox.Text.Length)
            {
                newCaretIndex = rawText.Length;
            }
            else
            {
                int previousDigits = DigitsBefore(oldtext, oldCaretIndex);
                newCaretIndex = NthDigitIndex(rawText, previousDigits + insertText.Length);
            }

            textbox.BeginChange();
            textbox.Text = rawText;
            textbox.CaretIndex = newCaretIndex;
            textbox.EndChange();
            return true;
        }

        private static int DigitsBefore(string text, int index)
        {
            // Counts the digits among the first index characters, skipping dashes.
            return text.Take(index).Where(IsAsciiDigit).Count();
        }

        private static int NthDigitIndex(string text, int digitCount)
        {
            // Returns the index just after the digitCount-th digit: 0 for a count of 0, and
            // text.Length when the text has fewer digits.
            int charIndex = 0;
            while (charIndex < text.Length && digitCount > 0)
            {
                if (IsAsciiDigit(text[charIndex]))
                    digitCount--;
                charIndex++;
            }
            return charIndex;
        }

        #endregion Typing Events
    }
}
