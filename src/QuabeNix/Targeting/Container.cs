using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuabeNix.Targeting;

/// <summary>
/// The application's singletons: built on first Resolve through their widest constructor (public or not),
/// whose parameters are resolved in turn; an OnDemand&lt;T&gt; parameter resolves T only when its value is read.
/// </summary>
internal sealed class Container : IApplicationRegistrar
{
    private readonly HashSet<Type> _assemblies = new();
    private readonly Dictionary<Type, Registration> _registrations = new();
    private readonly object _lock = new();

    public void RegisterAssembly<T>() where T : IAssemblyRegistrar, new()
    {
        if (_assemblies.Add(typeof(T)))
            new T().Register(this);
    }

    public IRegistration RegisterSingleton<TInterface>(Func<TInterface> factory) =>
        Add(typeof(TInterface), new Registration(this, () => factory()));

    public IRegistration RegisterSingleton<TInterface, TImplementation>() where TImplementation : TInterface =>
        Add(typeof(TInterface), new Registration(this, () => Create(typeof(TImplementation))));

    public T Resolve<T>() => (T)Resolve(typeof(T));

    private IRegistration Add(Type type, Registration registration)
    {
        lock (_lock)
            _registrations[type] = registration;
        return registration;
    }

    private object Resolve(Type type)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(OnDemand<>))
            return typeof(Container).GetMethod(nameof(CreateOnDemand), BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(this, null);
        Registration registration;
        lock (_lock)
            if (!_registrations.TryGetValue(type, out registration))
                throw new InvalidOperationException($"{type.FullName} is not registered.");
        return registration.Instance;
    }

    private OnDemand<T> CreateOnDemand<T>() => new(Resolve<T>);

    private object Create(Type type)
    {
        var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .OrderByDescending(each => each.GetParameters().Length).First();
        try
        {
            return constructor.Invoke(constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray());
        }
        catch (TargetInvocationException ex)
        {
            ex.InnerException.Rethrow();
            throw;
        }
    }

    private sealed class Registration : IRegistration
    {
        private readonly Container _container;
        private readonly Func<object> _create;
        private object _instance;
        private bool _created;

        public Registration(Container container, Func<object> create)
        {
            _container = container;
            _create = create;
        }

        public object Instance
        {
            get
            {
                lock (_container._lock)
                {
                    if (!_created)
                    {
                        _instance = _create();
                        _created = true;
                    }
                    return _instance;
                }
            }
        }

        public IRegistration AddInterface<T>()
        {
            _container.Add(typeof(T), this);
            return this;
        }
    }
}
