using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using Xunit;

namespace Security.Tests.Shared
{
    public class EventHelperTests
    {
        [Fact]
        public void An_event_without_subscribers_raises_nothing()
        {
            EventHelper.RaiseEvent(this, (EventHandler)null);
            EventHelper.RaiseEvent(this, (EventHandler<EventArgs>)null, EventArgs.Empty);
            ((EventHandler)null).RaiseEvent(this, EventArgs.Empty);

            Assert.True(EventHelper.RaiseAsync(this, (AsyncEventHandler)null, EventArgs.Empty).IsCompleted);
            Assert.True(EventHelper.RaiseAsync(this, (AsyncEventHandler<EventArgs>)null, EventArgs.Empty).IsCompleted);
        }

        [Fact]
        public async Task Async_subscribers_run_one_after_the_other_in_subscription_order()
        {
            var calls = new List<string>();
            AsyncEventHandler<EventArgs> handler = async (sender, e) =>
            {
                calls.Add("first started");
                await Task.Delay(50);
                calls.Add("first ended");
            };
            handler += (sender, e) =>
            {
                calls.Add("second");
                return Task.CompletedTask;
            };

            await EventHelper.RaiseAsync(this, handler, EventArgs.Empty);

            Assert.Equal(new[] { "first started", "first ended", "second" }, calls);
        }
    }
}
