// Stand-in for the MessageBoxManager helper, outside code that relabels the buttons of the
// Windows message boxes that DatabaseFactory shows; no registry serves it. This stand-in
// relabels nothing, so the box shows Mono's own buttons.
namespace Plugin.Common
{
    public static class MessageBoxManager
    {
        public static void Register()
        {
        }

        public static void Unregister()
        {
        }
    }
}
