// Stand-in for Foundation.NSNotification of the Apple bindings.
namespace Foundation
{
    public class NSNotification : NSObject
    {
        public NSNotification(string name, NSObject obj)
        {
            Name = name;
            Object = obj;
        }

        public string Name { get; }

        public NSObject Object { get; }
    }
}
