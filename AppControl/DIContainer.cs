using System;
using System.Collections.Generic;

namespace AppControl
{
    /// <summary>
    /// Resolves the platform implementations that SetUp registers for each interface.
    /// </summary>
    public static class DIContainer
    {
        private static readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// Every GetInstance call for TInterface creates a new TImpl.
        /// </summary>
        public static void Register<TInterface, TImpl>() where TImpl : class, TInterface, new()
        {
            lock (factories)
            {
                factories[typeof(TInterface)] = () => new TImpl();
            }
        }

        /// <summary>
        /// Every GetInstance call for T returns this one instance.
        /// </summary>
        public static void RegisterInstance<T>(T instance)
        {
            lock (factories)
            {
                factories[typeof(T)] = () => instance;
            }
        }

        public static T GetInstance<T>()
        {
            Func<object> factory;
            lock (factories)
            {
                if (!factories.TryGetValue(typeof(T), out factory))
                {
                    throw new InvalidOperationException("Not registered: " + typeof(T).FullName);
                }
            }
            return (T)factory();
        }
    }
}
