using Foundation;

namespace WorkflowCommand.Common
{
    public static class NSDictionaryExtension
    {
        /// <summary>
        /// False when the key is missing or its value is not a T.
        /// </summary>
        public static bool TryGetValue<T>(this NSDictionary dictionary, string key, out T value) where T : NSObject
        {
            value = dictionary.ObjectForKey(new NSString(key)) as T;
            return value != null;
        }
    }
}
