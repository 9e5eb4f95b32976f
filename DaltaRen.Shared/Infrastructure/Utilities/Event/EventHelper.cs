using System;
using System.Linq;
using System.Threading.Tasks;

namespace DaltaRen.Shared.Infrastructure.Utilities.Event
{
    /// <summary>
    /// Raises events; a handler without subscribers (null) raises nothing.
    /// </summary>
    public static class EventHelper
    {
        public static void RaiseEvent(object sender, EventHandler handler, EventArgs e = null)
        {
            handler?.Invoke(sender, e);
        }

        public static void RaiseEvent<T>(object sender, EventHandler<T> handler, T e)
        {
            handler?.Invoke(sender, e);
        }

        /// <summary>
        /// Awaits the subscribers one after the other, in the order they subscribed
        /// (a subscriber sees what the ones before it set on <paramref name="e"/>).
        /// </summary>
        public static Task RaiseAsync(object sender, AsyncEventHandler handler, EventArgs e)
        {
            return RaiseAsync(handler, subscriber => ((AsyncEventHandler)subscriber)(sender, e));
        }

        /// <inheritdoc cref="RaiseAsync(object, AsyncEventHandler, EventArgs)"/>
        public static Task RaiseAsync<T>(object sender, AsyncEventHandler<T> handler, T e)
        {
            return RaiseAsync(handler, subscriber => ((AsyncEventHandler<T>)subscriber)(sender, e));
        }

        private static async Task RaiseAsync(Delegate handler, Func<Delegate, Task> invoke)
        {
            foreach (var subscriber in handler?.GetInvocationList() ?? Enumerable.Empty<Delegate>())
            {
                await invoke(subscriber).ConfigureAwait(false);
            }
        }
    }
}
