// Stand-in for Foundation.NSBundle of the Apple bindings: the main bundle is described by the
// Info.plist beside the entry binary.
using System;
using System.IO;

namespace Foundation
{
    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        private readonly Lazy<string> bundleIdentifier = new Lazy<string>(() => NSDictionary.FromFile(Path.Combine(AppContext.BaseDirectory, "Info.plist"))?["CFBundleIdentifier"]?.ToString());

        /// <summary>
        /// Read from Info.plist once.
        /// </summary>
        public string BundleIdentifier => bundleIdentifier.Value;
    }
}
