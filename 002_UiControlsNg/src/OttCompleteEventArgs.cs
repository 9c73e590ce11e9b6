/*
 * Event arguments for completion; Enter marks completion confirmed by pressing Enter.
 */
using Avalonia.Interactivity;

namespace UiControlsNg
{
    public class OttCompleteEventArgs : RoutedEventArgs
    {
        public bool Enter = false;
    }
}
