// Stand-in for KAMUNITY, the arcade board's system library (a device): a plain stand-in.
// There is no board on this machine, so it is never active and its clock is this machine's clock.
using System;

namespace KAMUNITY
{
    public static class KamunityInstance
    {
        public static bool isActive
        {
            get { return false; }
        }
    }

    public static class AvsTypes
    {
        public enum AVS_CLOCK
        {
            NTPClock,
        }
    }

    public static class Avs
    {
        public static DateTime GetDateTime(AvsTypes.AVS_CLOCK clock)
        {
            return DateTime.UtcNow;
        }
    }
}
