using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Shared.Utilities.Patterns.Ioc
{
    /// <summary>The addin's services by interface; AddinEntry registers them when the addin loads.</summary>
    public class InstanceContainer
    {
        private static readonly InstanceContainer Instance = new InstanceContainer();
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public static InstanceContainer GetInstance() => Instance;

        /// <summary>Registers one shared instance, made on first use.</summary>
        public void Register<T>(Func<T> factory) where T : class
        {
            var instance = new Lazy<T>(factory);
            lock (_factories)
            {
                _factories[typeof(T)] = () => instance.Value;
            }
        }

        public T Resolve<T>() where T : class
        {
            Func<object> factory;
            lock (_factories)
            {
                if (!_factories.TryGetValue(typeof(T), out factory))
                {
                    throw new InvalidOperationException(typeof(T).Name + " is not registered");
                }
            }

            return (T)factory();
        }
    }
}
