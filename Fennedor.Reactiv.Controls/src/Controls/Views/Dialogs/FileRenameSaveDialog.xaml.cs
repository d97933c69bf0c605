using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Services;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class FileRenameSaveDialog : UserControl
    {
        #region Initialization

        public FileRenameSaveDialog()
        {
            InitializeComponent();
        }

        #endregion Initialization

        #region Public Methods

        public async Task<bool> ShowAsync()
        {
            // The placement callback is forwarded only for Custom placement with a non-null
            // callback. Otherwise the popup keeps its own callback.
            if (this.Placement == System.Windows.Controls.Primitives.PlacementMode.Custom && this.CustomPopupPlacementCallback != null)
            {
                PopupDialog.CustomPopupPlacementCallback = this.CustomPopupPlacementCallback;
            }

            var message = await this.PopupDialog.ShowAsync();
            // The original name is restored before returning, so an empty or whitespace name is
            // never left behind. The result is true only when the popup returns OK.
            RestoreOriginalFilePath();

            return message == StandardMessageBoxResult.OK;
        }

        #endregion Public Methods

        #region Dependency Properties

        /// <summary>
        /// Get or set Title of Dialog Prompt
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Dependency property for <see cref="Title">Title</see>.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(FileRenameSaveDialog), new PropertyMetadata(default(string)));

        /// <summary>
        /// Get or set Save Button Title
        /// </summary>
        public string SaveDialogTitle
        {
            get { return (string)GetValue(SaveDialogTitleProperty); }
            set { SetValue(SaveDialogTitleProperty, value); }
        }

        /// <summary>
        /// The default title is localized once, when the type's metadata is created. A later
        /// language change does not update it.
        /// </summary>
        public static readonly DependencyProperty SaveDialogTitleProperty =
            DependencyProperty.Register(nameof(SaveDialogTitle), typeof(string), typeof(FileRenameSaveDialog),
                new PropertyMetadata(LocalizationProviderHelper.GetLocalizedValue<string>("Save")));


        /// <summary>
        /// Save Folder Location
        /// </summary>
        public string SaveDirectory
        {
            get { return (string)GetValue(SaveDirectoryProperty); }
            set { SetValue(SaveDirectoryProperty, value); }
        }

        /// <summary>
        /// Dependency property for <see cref="SaveDirectory">SaveDirectory</see>.
        /// </summary>
        public static readonly DependencyProperty SaveDirectoryProperty =
            DependencyProperty.Register(nameof(SaveDirectory), typeof(string), typeof(FileRenameSaveDialog),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// These are the characters invalid in file names and paths. They are escaped and placed in
        /// one character class, so each occurrence is removed on its own.
        /// </summary>
        private static readonly string regexSearch = new string(System.IO.Path.GetInvalidFileNameChars()) +
                                                     new string(System.IO.Path.GetInvalidPathChars());

        private static readonly Regex r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));


        /// <summary>
        /// Save FileName (without extension)
        /// </summary>
        public string OrigFileNameValue { get; private set; } = null;
        public string SaveFileName
        {
            get { return (string)GetValue(SaveFileNameProperty); }
            set { SetValue(SaveFileNameProperty, value); }
        }

        /// <summary>
        /// Dependency property for <see cref="SaveFileName">SaveFileName</see>.
        /// </summary>
        public static readonly DependencyProperty SaveFileNameProperty =
            DependencyProperty.Register(nameof(SaveFileName), typeof(string), typeof(FileRenameSaveDialog),
                new PropertyMetadata((o, e) =>
                {
                    var UC = (FileRenameSaveDialog)o;
                    var fn = (string)e.NewValue;

                    // Only the first non-blank value is kept as the original, and it is taken
                    // before invalid characters are stripped. Later edits do not replace it until
                    // the control unloads.
                    if (string.IsNullOrWhiteSpace(UC.OrigFileNameValue))
                    {
                        UC.OrigFileNameValue = fn;
                    }

                    // Writing the stripped name back triggers this callback again. The second pass
                    // finds nothing to strip, so setting the same value ends the cycle. Example:
                    // "Q3:plan?" becomes "Q3plan".
                    fn = r.Replace(fn, "");
                    UC.SaveFileName = fn;
                }));

        /// <summary>
        /// File Extension for Dialog Prompt
        /// </summary>
        public string SaveFileExtension
        {
            get { return (string)GetValue(SaveFileExtensionProperty); }
            set { SetValue(SaveFileExtensionProperty, value); }
        }

        /// <summary>
        /// Dependency property for <see cref="SaveFileExtension">SaveFileExtension</see>.
        /// </summary>
        public static readonly DependencyProperty SaveFileExtensionProperty =
            DependencyProperty.Register(nameof(SaveFileExtension), typeof(string), typeof(FileRenameSaveDialog),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Dialog Prompt Error Message
        /// </summary>
        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        /// <summary>
        /// Dependency property for <see cref="ErrorMessage">ErrorMessage</see>.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(FileRenameSaveDialog),
                new PropertyMetadata(string.Empty));

        /// <summary> 
        /// Gets or sets a value controlling how the pop-up is placed onscreen. 
        /// </summary> 
        public System.Windows.Controls.Primitives.PlacementMode Placement
        {
            get { return (System.Windows.Controls.Primitives.PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        /// <summary> 
        /// Set's Dependency Property for Placement
        /// </summary> 
        public static readonly DependencyProperty PlacementProperty =
            DependencyProperty.Register(nameof(Placement), typeof(System.Windows.Controls.Primitives.PlacementMode), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata(System.Windows.Controls.Primitives.PlacementMode.Center));

        /// <summary> 
        /// Gets or sets the element that the pop-up is aligned with when it is opened. 
        /// </summary> 
        public UIElement PlacementTarget
        {
            get { return (UIElement)GetValue(PlacementTargetProperty); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        /// <summary> 
        /// Sets Dependency Property for Placement Target
        /// </summary> 
        public static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register(nameof(PlacementTarget), typeof(UIElement), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata(null));

        /// <summary> 
        /// Gets or sets a Rect structure that is used to position the pop-up. 
        /// </summary> 
        public Rect PlacementRectangle
        {
            get { return (Rect)GetValue(PlacementRectangleProperty); }
            set { SetValue(PlacementRectangleProperty, value); }
        }

        /// <summary> 
        /// Sets Dependency Property for Placement Rectangle
        /// </summary> 
        public static readonly DependencyProperty PlacementRectangleProperty =
            DependencyProperty.Register(nameof(PlacementRectangle), typeof(Rect), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata(Rect.Empty));

        /// <summary> 
        /// Gets or sets the amount of horizontal offset from the position that is defined by the Placement, PlacementTarget, and PlacementRectangle properties.
        /// </summary> 
        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }

        /// <summary> 
        /// Sets Dependency Property for Horizontal Offset
        /// </summary> 
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register(nameof(HorizontalOffset), typeof(double), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata((double)0));

        /// <summary> 
        /// Gets or sets the amount of vertical offset from the position that is defined by the Placement, PlacementTarget, and PlacementRectangle properties.
        /// </summary> 
        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        /// <summary> 
        /// Sets Dependency Property for Vertical Offset
        /// </summary> 
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register(nameof(VerticalOffset), typeof(double), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata((double)0));

        /// <summary> 
        /// Gets or sets a delegate used to customize the positioning of a pop-up with a Placement value of Custom. 
        /// </summary> 
        [System.ComponentModel.Bindable(false)]
        [System.ComponentModel.Category("Layout")]
        public System.Windows.Controls.Primitives.CustomPopupPlacementCallback CustomPopupPlacementCallback
        {
            get { return (System.Windows.Controls.Primitives.CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty); }
            set { SetValue(CustomPopupPlacementCallbackProperty, value); }
        }

        /// <summary> 
        /// Sets Dependency Property for Custom Popup Placement Callback
        /// </summary> 
        public static readonly DependencyProperty CustomPopupPlacementCallbackProperty =
            DependencyProperty.Register(nameof(CustomPopupPlacementCallback), typeof(System.Windows.Controls.Primitives.CustomPopupPlacementCallback), typeof(FileRenameSaveDialog),
                new FrameworkPropertyMetadata((System.Windows.Controls.Primitives.CustomPopupPlacementCallback)null));


        #endregion Dependency Properties

        #region Event Handlers

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RestoreOriginalFilePath();
        }

        private void RestoreOriginalFilePath()
        {
            // An empty or whitespace name falls back to the first name assigned. Losing focus,
            // clicking a button and closing the popup all trigger this.
            if (string.IsNullOrWhiteSpace(SaveFileName))
            {
                SaveFileName = OrigFileNameValue;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the original lets the next assigned name become the new fallback.
            OrigFileNameValue = null;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RestoreOriginalFilePath();
        }
        #endregion Event Handlers
    }
}
