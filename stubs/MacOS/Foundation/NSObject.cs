// Stand-in for Foundation.NSObject of the Apple bindings: a plain managed object.
using System;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
