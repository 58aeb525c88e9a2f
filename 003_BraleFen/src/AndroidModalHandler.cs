using System;
using System.Runtime.CompilerServices;

namespace BraleFen
{
    /// <summary>
    /// Guard against double taps: a click handler calls HasMultiClick and returns when it is true.
    /// </summary>
    public static class AndroidModalHandler
    {
        /// <summary>
        /// A second click on the same sender within this time counts as a multi-click.
        /// </summary>
        const long MultiClickIntervalMs = 1000;

        private class LastClick
        {
            public long TickMs;
        }

        private static readonly ConditionalWeakTable<object, LastClick> LastClicks = new ConditionalWeakTable<object, LastClick>();
        private static readonly object AnySender = new object();

        /// <summary>
        /// True when the last click on this sender was less than a second ago; otherwise the click
        /// is recorded and false is returned.
        /// </summary>
        public static bool HasMultiClick(this object sender)
        {
            var now = Environment.TickCount64;
            var lastClick = LastClicks.GetValue(sender ?? AnySender, key => new LastClick { TickMs = long.MinValue });

            lock (lastClick)
            {
                if (lastClick.TickMs != long.MinValue && now - lastClick.TickMs < MultiClickIntervalMs)
                {
                    return true;
                }

                lastClick.TickMs = now;
                return false;
            }
        }

        /// <summary>
        /// The same guard for handlers that have no sender; they share one record.
        /// </summary>
        public static bool HasMultiClick()
        {
            return HasMultiClick(AnySender);
        }
    }
}
