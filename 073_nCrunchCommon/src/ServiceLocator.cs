using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Common
{
    /// <summary>
    /// The process-wide registry of services. A service is registered either as an instance or as
    /// an implementation type; a Singleton type is created on first request and kept, while a
    /// Transient (or Custom) type is created anew for every request. Registering a service again
    /// replaces the earlier registration.
    /// </summary>
    public class ServiceLocator
    {
        public enum LifeStyleType
        {
            Singleton,
            Transient,
            Custom
        }

        private class Registration
        {
            public Type ImplementationType;
            public LifeStyleType LifeStyle;
            public object Instance;
        }

        private static ServiceLocator _instance = new ServiceLocator();

        private readonly object _lock = new object();
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();

        public static ServiceLocator Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Drops every registration, as when a hosted engine is torn down.
        /// </summary>
        public static void Reset()
        {
            _instance = new ServiceLocator();
        }

        public static T Get<T>()
        {
            return _instance.Resolve<T>();
        }

        /// <summary>
        /// Null (or the default value) when the service is not registered.
        /// </summary>
        public static T TryGet<T>()
        {
            return _instance.Contains<T>() ? _instance.Resolve<T>() : default(T);
        }

        public void AddType<TService, TImplementation>(LifeStyleType lifeStyle = LifeStyleType.Transient) where TImplementation : TService
        {
            lock (_lock)
                _registrations[typeof(TService)] = new Registration { ImplementationType = typeof(TImplementation), LifeStyle = lifeStyle };
        }

        /// <summary>
        /// The instance is found under the type it is registered as and under its own type (a base
        /// class registering itself is found by its subclass's name).
        /// </summary>
        public void AddInstance<TService>(TService instance)
        {
            lock (_lock)
            {
                var registration = new Registration { ImplementationType = instance?.GetType() ?? typeof(TService), LifeStyle = LifeStyleType.Singleton, Instance = instance };
                _registrations[typeof(TService)] = registration;
                _registrations[registration.ImplementationType] = registration;
            }
        }

        public bool Contains<TService>()
        {
            lock (_lock)
                return _registrations.ContainsKey(typeof(TService));
        }

        public T Resolve<T>()
        {
            Registration registration;
            lock (_lock)
            {
                if (!_registrations.TryGetValue(typeof(T), out registration))
                    throw new InvalidOperationException("No service of type " + typeof(T).FullName + " has been registered");

                if (registration.LifeStyle != LifeStyleType.Singleton || registration.Instance != null)
                    return registration.LifeStyle == LifeStyleType.Singleton ? (T)registration.Instance : (T)Activator.CreateInstance(registration.ImplementationType);
            }

            // A singleton is constructed outside the lock because its constructor may itself look
            // up services; if two threads race, the first instance stored wins.
            var created = Activator.CreateInstance(registration.ImplementationType);
            lock (_lock)
            {
                if (registration.Instance == null)
                    registration.Instance = created;

                return (T)registration.Instance;
            }
        }

        /// <summary>
        /// Every registered instance, and every singleton created so far, that implements the
        /// interface.
        /// </summary>
        public IList<T> GetAllServicesImplementingInterface<T>()
        {
            lock (_lock)
                return _registrations.Values.Select(r => r.Instance).OfType<T>().Distinct().ToList();
        }
    }
}
