/*
 * Turns the integer "nativeEndState" entry of a verified result into the on-screen rectangle for
 * the debrief, failing when the entry is missing, not an int, or unlisted.
 */
using System.Collections.Generic;
using System.Windows;

namespace EarthSiege2.Resurrection
{
    internal static class DebriefLayout
    {
        internal static bool TryReturnRectangle(
            Dictionary<string, object> verified,
            out Rect rectangle)
        {
            rectangle = Rect.Empty;
            object state;
            if (verified == null || !verified.TryGetValue("nativeEndState", out state) || !(state is int))
            {
                return false;
            }

            // State 2 maps to an inset 239x179 area at (21,86); states 0, 1 and 3 map to the full
            // 640x480 area.
            switch ((int)state)
            {
                case 2:
                    rectangle = new Rect(21, 86, 239, 179);
                    return true;
                case 0:
                case 1:
                case 3:
                    rectangle = new Rect(0, 0, 640, 480);
                    return true;
                default:
                    return false;
            }
        }
    }
}
