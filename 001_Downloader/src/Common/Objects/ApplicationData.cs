/*
 * Serializable settings for one app package to be delivered and run: where to get it and whether
 * to force or redo the install, strings for its branding, an MD5 hash, GPU and emulator settings
 * with extra emulator commands, and options for windows, shortcuts, the browser and idle handling.
 * EmulatorOption groups key bindings by kind with an optional layout size; both types are plain
 * auto-properties with no logic or checks.
 */
using System;
using System.Collections.Generic;

namespace Common.Objects
{
    [System.Serializable]
    public class ApplicationData : ApplicationDataBase
    {
        public string ApkPackageName { get; set; }
        public string ApkUrl { get; set; }
        public bool ForceInstallApk { get; set; }
        public string Orientation { get; set; }
        public string ApkImageUrl { get; set; }
        public string SiteName { get; set; }
        public string AppName { get; set; }
        public string Publisher { get; set; }
        public string TrademarkString { get; set; }
        public bool NeedGoogleAccount { get; set; }
        public string MD5Hash { get; set; }
        public string ReferrerUrl { get; set; }
        public string Gpu { get; set; }
        public EmulatorOption EmulatorOptions { get; set; }
        public List<string> EmulatorCommands { get; set; }
        public OpenWindowOnClose OpenWindowOnClose { get; set; }
        public UrlShortcut UrlShortcut { get; set; }
        public WebBrowserOption WebBrowserOptions { get; set; }
        public IdleOption IdleOptions { get; set; }
        public string GoogleAnalyticsId { get; set; }
        public bool ApkNeedReinstall { get; set; }
    }

    [Serializable]
    public class EmulatorOption
    {
        /// <summary>
        /// No member has an initializer, so each list is null until a caller assigns it, and the
        /// nullable size values stay null when unset.
        /// </summary>
        public List<KeyBindingSwipe> KeyBindingSwipes { get; set; }
        public List<KeyBindingTap> KeyBindingTaps { get; set; }
        public List<KeyBindingsJoy> KeyBindingsJoy { get; set; }
        public List<KeyBindingsTilt> KeyBindingsTilt { get; set; }
        public List<KeyBindingsMultiTouch> KeyBindingsMultiTouch { get; set; }
        public int? KeyBindingsSizeH { get; set; }
        public int? KeyBindingsSizeW { get; set; }
    }
}
