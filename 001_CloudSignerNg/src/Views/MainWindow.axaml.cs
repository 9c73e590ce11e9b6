namespace CloudSignerNg.Views
{
    using global::Avalonia.Controls;

    using ThemeSelector;

    /// <summary>
    /// The main window.
    /// All view models in the application come from this root.
    /// </summary>
    /// <preliminary/>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// Sets the theme for the entire application.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            // Plain assignment rather than a binding: the theme is read once here, so later
            // changes to the selected theme do not reach this window.
            this.RequestedThemeVariant = ThemeSelector.SelectedTheme;
        }
    }
}
