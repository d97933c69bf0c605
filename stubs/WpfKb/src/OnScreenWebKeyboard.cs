// Stand-in for WpfKb: the OnScreenWebKeyboard control the app puts in its floating keyboard. A plain on-screen
// keyboard: rows of non-focusable key buttons that type into the element holding keyboard focus (letters, digits,
// space, backspace, enter). FloatingKeyboardClick is set while a key press is being delivered, so views can tell
// a focus change caused by the keyboard from one caused by the user.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace WpfKb.Controls
{
    public class OnScreenWebKeyboard : Grid
    {
        private static readonly string[] Rows =
        {
            "1234567890",
            "qwertyuiop",
            "asdfghjkl",
            "zxcvbnm",
        };

        public static readonly DependencyProperty AreAnimationsEnabledProperty = DependencyProperty.Register(
            nameof(AreAnimationsEnabled), typeof(bool), typeof(OnScreenWebKeyboard), new PropertyMetadata(true));

        public OnScreenWebKeyboard()
        {
            var panel = new StackPanel();
            foreach (var row in Rows)
            {
                var line = new UniformGrid { Rows = 1 };
                foreach (var c in row)
                {
                    line.Children.Add(MakeKey(c.ToString(), () => Type(c.ToString())));
                }

                panel.Children.Add(line);
            }

            var last = new UniformGrid { Rows = 1 };
            last.Children.Add(MakeKey("\u232B", Backspace));
            last.Children.Add(MakeKey("Space", () => Type(" ")));
            last.Children.Add(MakeKey("\u21B5", () => Type("\r")));
            panel.Children.Add(last);
            Children.Add(panel);
        }

        /// <summary>True while a key press from an on-screen keyboard is being delivered.</summary>
        public static bool FloatingKeyboardClick { get; set; }

        public bool AreAnimationsEnabled
        {
            get => (bool)GetValue(AreAnimationsEnabledProperty);
            set => SetValue(AreAnimationsEnabledProperty, value);
        }

        private static Button MakeKey(string label, System.Action press)
        {
            var key = new Button { Content = label, Focusable = false, Margin = new Thickness(2) };
            key.Click += (s, e) =>
            {
                FloatingKeyboardClick = true;
                try
                {
                    press();
                }
                finally
                {
                    FloatingKeyboardClick = false;
                }
            };
            return key;
        }

        private static void Type(string text)
        {
            if (Keyboard.FocusedElement is IInputElement target)
            {
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, target, text));
            }
        }

        private static void Backspace()
        {
            if (Keyboard.FocusedElement is IInputElement target && EditingCommands.Backspace.CanExecute(null, target))
            {
                EditingCommands.Backspace.Execute(null, target);
            }
        }
    }
}

// The app imports this namespace without using a type from it; the marker only lets it exist.
namespace WpfKb.Fuzzy
{
    internal static class NamespaceMarker
    {
    }
}
