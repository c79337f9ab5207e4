/*
 * Selector that exposes captured events as a channel reader and can be stopped.
 */
using System;
using System.Threading.Channels;

namespace Web.Core {
    public interface IWebElementSelector : IDisposable {
        ChannelReader<CatchEventArgs> Events { get; }

        void Stop();
    }
}
