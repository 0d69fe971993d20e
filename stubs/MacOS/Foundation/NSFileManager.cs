// Stand-in for Foundation.NSFileManager, NSUrl and NSError of the Apple bindings: the user's
// folders are under $HOME/Library.
using System;
using System.IO;

namespace Foundation
{
    public enum NSSearchPathDirectory
    {
        LibraryDirectory,
        ApplicationSupportDirectory
    }

    public enum NSSearchPathDomain
    {
        User
    }

    public class NSError : NSObject
    {
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string path, bool isDir)
        {
            Path = path;
        }

        public static NSUrl FromFilename(string path)
        {
            return new NSUrl(path, false);
        }

        public NSUrl FilePathUrl => this;

        public string Path { get; }
    }

    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        /// <summary>
        /// Domain and appropriateForUrl are ignored and error is always null; a folder that cannot
        /// be created throws instead of filling error as the bindings do.
        /// </summary>
        public NSUrl GetUrl(NSSearchPathDirectory directory, NSSearchPathDomain domain, NSUrl appropriateForUrl, bool shouldCreate, out NSError error)
        {
            var library = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library");
            var path = directory == NSSearchPathDirectory.LibraryDirectory ? library : Path.Combine(library, "Application Support");
            error = null;
            if (shouldCreate)
            {
                Directory.CreateDirectory(path);
            }
            return new NSUrl(path, true);
        }
    }
}
