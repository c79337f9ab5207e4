/*
 * Element selector that is started with a flag for recorder calls and a chosen browser type.
 */
using System;

namespace Web.Core {
    public interface IElementSelector : IWebElementSelector, IDisposable {
        void Start(bool calledFromRecorder, BrowserType browserType);
    }
}
