/*
 * Code-behind for an Avalonia user control whose constructor builds its content from paired
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;


namespace CloudSignerNg.Views;

public partial class ConfigurationView : UserControl
{
    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    public ConfigurationView()
    {
        // Named child controls are unavailable until this loads the markup.
        InitializeComponent();
    }
}
