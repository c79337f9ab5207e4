namespace Web.Core.Browsers.Chromium
{
    /// <summary>
    /// What the element picker reports along with each poll for events.
    /// </summary>
    public static class ChromiumEventCatcher
    {
        /// <summary>
        /// Set while the left Ctrl key is held, by the keyboard hook of the desktop that runs the
        /// picker; false where none runs.
        /// </summary>
        public static bool LCtrlPressed { get; set; }
    }
}
