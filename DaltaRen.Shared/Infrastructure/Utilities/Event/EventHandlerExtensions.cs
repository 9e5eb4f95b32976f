using System;

namespace DaltaRen.Shared.Infrastructure.Utilities.Event
{
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event if it has subscribers.
        /// </summary>
        public static void RaiseEvent(this EventHandler handler, object sender, EventArgs e)
        {
            EventHelper.RaiseEvent(sender, handler, e);
        }
    }
}
