/*
 * Each rule combines its flags with no state: activation and starting work need every flag true,
 * while exit is put off if either kind of work is busy.
 */
namespace GarvoVio
{
    /// <summary>Pure rules that keep the hidden-launch surface passive unless explicitly requested.</summary>
    internal static class OverlayUiPolicy
    {
        internal static bool MayActivate(bool explicitShow, bool allowedForeground)
        {
            return explicitShow && allowedForeground;
        }

        internal static bool CanStartWork(bool released, bool exactTarget, bool focusReturned)
        {
            return released && exactTarget && focusReturned;
        }

        internal static bool DeferExit(bool gameWorkBusy, bool installerBusy)
        {
            return gameWorkBusy || installerBusy;
        }

        internal static bool SuppressInitialVisibility(bool startHidden, bool requestedVisible, bool alreadySuppressed)
        {
            // Hides only the first show request of a hidden start; once the caller records that it
            // was suppressed, later requests go through.
            return startHidden && requestedVisible && !alreadySuppressed;
        }
    }
}
