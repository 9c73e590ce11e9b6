/*
 * Declares the internal tray model: an exit command, the icon and tooltip to display, and a
 * settable CloudSignerState.
 */
using System.Reactive;
using Avalonia.Controls;
using CloudSignerNg.Models;
using ReactiveUI;

namespace CloudSignerNg.Interfaces;

internal interface ITrayViewModel
{
    ReactiveCommand<Unit, Unit> ExitCommand { get; }
    WindowIcon Icon { get; }
    string ToolTip { get; }
    
    CloudSignerState AppState { get; set; }
}
