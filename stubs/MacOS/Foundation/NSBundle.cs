// Stand-in for Foundation.NSBundle of the Apple bindings: the main bundle is described by the
// Info.plist beside the entry binary.
using System;
using System.IO;

namespace Foundation
{
    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public string BundleIdentifier => NSDictionary.FromFile(Path.Combine(AppContext.BaseDirectory, "Info.plist"))?["CFBundleIdentifier"]?.ToString();
    }
}
