/*
 * Checks that a buffer holds one service registry however many views ask for it. A subscriber gets
 * the current value at once and then each value published after it.
 */
using System.Collections.Generic;
using Ide;
using Xunit;

namespace Tests.Adornments
{
    public class ServiceRegistryTests
    {
        [Fact]
        public void OneRegistryPerBufferDeliversPublishedServicesToItsSubscribers()
        {
            var buffer = new TextBuffer("x\n");
            // A value of another type already stored under the registry's key does not stop
            // GetOrCreate from returning a registry, and both calls return the same one.
            buffer.Properties.AddProperty(typeof(ServiceRegistry), "not a registry");
            var registry = ServiceRegistry.GetOrCreate(new TextView(buffer), buffer);
            Assert.Same(registry, ServiceRegistry.GetOrCreate(new TextView(buffer), buffer));

            var seen = new List<string>();
            // The subscriber is called at once with the current value, which is null before any
            // publish; that is where "(none)" comes from.
            registry.Subscribe<string>(s => seen.Add(s ?? "(none)"));
            registry.Publish("first");
            registry.Publish("second");

            Assert.Equal(new[] { "(none)", "first", "second" }, seen);
            Assert.Equal("second", registry.Get<string>());
        }
    }
}
