// Stand-in for the DryIoc library (not on the package registry): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DryIoc
{
    public interface IReuse { }

    public static class Reuse
    {
        private sealed class SingletonReuse : IReuse { }

        /// <summary>One instance per container, created on first resolve and disposed with the container.</summary>
        public static readonly IReuse Singleton = new SingletonReuse();
    }

    public enum IfAlreadyRegistered { Replace, Throw }

    public sealed class FactoryMethod
    {
        /// <summary>Picks the public constructor with the most parameters that can all be resolved.</summary>
        public static readonly FactoryMethod ConstructorWithResolvableArguments = new FactoryMethod();
    }

    public sealed class Rules
    {
        internal FactoryMethod FactoryMethod { get; private set; }
        internal bool TrackingDisposableTransients { get; private set; }

        public Rules With(FactoryMethod factoryMethod) => Copy(r => r.FactoryMethod = factoryMethod);
        public Rules WithTrackingDisposableTransients() => Copy(r => r.TrackingDisposableTransients = true);

        private Rules Copy(Action<Rules> change)
        {
            var rules = (Rules)MemberwiseClone();
            change(rules);
            return rules;
        }
    }

    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message) : base(message) { }
    }

    /// <summary>What is being resolved: the implementation chosen and the request of the service that depends on it.</summary>
    public sealed class Request
    {
        internal static readonly Request Empty = new Request(null, null);

        internal Request(Type implementationType, Request parent)
        {
            ImplementationType = implementationType;
            Parent = parent ?? this;
        }

        public Type ImplementationType { get; }
        public Request Parent { get; }
    }

    /// <summary>Placeholder for a factory expression argument, filled from the request at resolve time.</summary>
    public static class Arg
    {
        public static T Index<T>(int index) => throw new InvalidOperationException("Arg.Index may only be used inside a Made.Of expression.");
    }

    /// <summary>A factory expression whose Arg.Index(i) calls are filled by the i-th argument function.</summary>
    public sealed class Made
    {
        internal Func<object[], object> Factory;
        internal Func<Request, object>[] Args;

        public static Made Of<T>(Expression<Func<T>> factory, params Func<Request, object>[] args)
        {
            var argArray = Expression.Parameter(typeof(object[]), "args");
            var body = new ArgReplacer(argArray).Visit(factory.Body);
            var lambda = Expression.Lambda<Func<object[], object>>(Expression.Convert(body, typeof(object)), argArray);
            return new Made { Factory = lambda.Compile(), Args = args ?? new Func<Request, object>[0] };
        }

        private sealed class ArgReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _args;
            public ArgReplacer(ParameterExpression args) { _args = args; }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType == typeof(Arg) && node.Method.Name == nameof(Arg.Index))
                    return Expression.Convert(Expression.ArrayIndex(_args, Visit(node.Arguments[0])), node.Type);
                return base.VisitMethodCall(node);
            }
        }
    }

    public class Container : IDisposable
    {
        private sealed class Factory
        {
            public Type ImplementationType;
            public bool Singleton;
            public Made Made;
            public volatile bool Created;
            public object Instance;
        }

        /// <summary>Registrations and created instances, shared by a container and those made from it.</summary>
        private sealed class State
        {
            public readonly Dictionary<Type, List<Factory>> Registry = new Dictionary<Type, List<Factory>>();
            public readonly List<IDisposable> Disposables = new List<IDisposable>();
            public bool Disposed;
        }

        [ThreadStatic] private static HashSet<Factory> _constructing;

        private static readonly MethodInfo MakeLazyMethod = typeof(Container).GetMethod(nameof(MakeLazy), BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly Rules _rules;
        private readonly State _state;
        private readonly bool _noMoreRegistration, _ignoreRegistration;

        public Container(Func<Rules, Rules> configure = null)
        {
            _rules = configure?.Invoke(new Rules()) ?? new Rules();
            _state = new State();
        }

        private Container(Container source, bool ignoreInsteadOfThrow)
        {
            _rules = source._rules;
            _state = source._state;
            _noMoreRegistration = true;
            _ignoreRegistration = ignoreInsteadOfThrow;
        }

        /// <summary>Returns a container over the same registrations in which further registration throws (or is ignored).</summary>
        public Container WithNoMoreRegistrationAllowed(bool ignoreInsteadOfThrow = false) => new Container(this, ignoreInsteadOfThrow);

        /// <summary>
        /// Registering a transient type that implements IDisposable gives no error in this stub,
        /// unlike DryIoc, which by default throws for such a registration unless the rules allow or
        /// track disposable transients.
        /// </summary>
        public void Register<TService, TImplementation>(IReuse reuse = null) where TImplementation : TService =>
            Add(new[] { typeof(TService) }, new Factory { ImplementationType = typeof(TImplementation), Singleton = reuse != null }, null);

        public void Register<TService>(IReuse reuse = null) =>
            Add(new[] { typeof(TService) }, new Factory { ImplementationType = typeof(TService), Singleton = reuse != null }, null);

        public void Register<TService>(Made made, IReuse reuse = null) =>
            Add(new[] { typeof(TService) }, new Factory { Made = made, Singleton = reuse != null }, null);

        /// <summary>One registration serves every listed service type, so a singleton is shared by all of them.</summary>
        public void RegisterMany(Type[] serviceTypes, Type implementationType, IReuse reuse = null)
        {
            var wrong = serviceTypes.FirstOrDefault(t => !t.IsAssignableFrom(implementationType));
            if (wrong != null)
                throw new ContainerException($"{implementationType} does not implement {wrong}.");
            Add(serviceTypes, new Factory { ImplementationType = implementationType, Singleton = reuse != null }, null);
        }

        public void UseInstance<TService>(TService instance, IfAlreadyRegistered ifAlreadyRegistered = IfAlreadyRegistered.Replace) =>
            Add(new[] { typeof(TService) }, new Factory { ImplementationType = instance?.GetType(), Singleton = true, Instance = instance, Created = true }, ifAlreadyRegistered);

        public TService Resolve<TService>() => (TService)Resolve(typeof(TService), Request.Empty);

        public void Dispose()
        {
            IDisposable[] disposables;
            lock (_state.Disposables)
            {
                if (_state.Disposed) return;
                _state.Disposed = true;
                disposables = _state.Disposables.ToArray();
                _state.Disposables.Clear();
            }
            for (var i = disposables.Length - 1; i >= 0; i--)
                disposables[i].Dispose();
        }

        private void Add(Type[] serviceTypes, Factory factory, IfAlreadyRegistered? ifAlreadyRegistered)
        {
            if (_noMoreRegistration)
            {
                if (_ignoreRegistration) return;
                throw new ContainerException($"Unable to register {serviceTypes[0]}: no more registration is allowed in this container.");
            }
            if (factory.ImplementationType != null && factory.Made == null && (factory.ImplementationType.IsAbstract || factory.ImplementationType.IsInterface))
                throw new ContainerException($"Unable to register {factory.ImplementationType}: it is not a concrete class.");
            lock (_state.Registry)
                foreach (var serviceType in serviceTypes)
                {
                    if (!_state.Registry.TryGetValue(serviceType, out var factories))
                        _state.Registry[serviceType] = factories = new List<Factory>();
                    if (ifAlreadyRegistered == IfAlreadyRegistered.Throw && factories.Count > 0)
                        throw new ContainerException($"Unable to register instance of {serviceType}: it is already registered.");
                    if (ifAlreadyRegistered == IfAlreadyRegistered.Replace)
                        factories.Clear();
                    factories.Add(factory);
                }
            if (factory.Instance is IDisposable disposable)
                Track(disposable);
        }

        private Factory Find(Type serviceType)
        {
            lock (_state.Registry)
            {
                if (!_state.Registry.TryGetValue(serviceType, out var factories) || factories.Count == 0)
                    return null;
                if (factories.Count > 1)
                    throw new ContainerException($"Unable to resolve {serviceType}: it has {factories.Count} registrations.");
                return factories[0];
            }
        }

        private bool CanResolve(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Lazy<>))
                type = type.GetGenericArguments()[0];
            lock (_state.Registry)
                return _state.Registry.TryGetValue(type, out var factories) && factories.Count > 0;
        }

        private object Resolve(Type serviceType, Request parent)
        {
            if (_state.Disposed)
                throw new ObjectDisposedException(nameof(Container));
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(Lazy<>))
            {
                var valueType = serviceType.GetGenericArguments()[0];
                if (!CanResolve(valueType))
                    throw new ContainerException($"Unable to resolve {serviceType}: {valueType} is not registered.");
                return MakeLazyMethod.MakeGenericMethod(valueType).Invoke(this, new object[] { parent });
            }

            var factory = Find(serviceType)
                ?? throw new ContainerException($"Unable to resolve {serviceType}" + (parent.ImplementationType != null ? $" for {parent.ImplementationType}" : "") + ": it is not registered.");
            var request = new Request(factory.ImplementationType, parent);

            if (!factory.Singleton)
            {
                var transient = Create(factory, request);
                if (_rules.TrackingDisposableTransients && transient is IDisposable disposable)
                    Track(disposable);
                return transient;
            }

            if (!factory.Created)
                lock (factory)
                    if (!factory.Created)
                    {
                        factory.Instance = Create(factory, request);
                        factory.Created = true;
                        if (factory.Instance is IDisposable disposable)
                            Track(disposable);
                    }
            return factory.Instance;
        }

        private Lazy<T> MakeLazy<T>(Request parent) => new Lazy<T>(() => (T)Resolve(typeof(T), parent));

        private void Track(IDisposable disposable)
        {
            lock (_state.Disposables)
                _state.Disposables.Add(disposable);
        }

        private object Create(Factory factory, Request request)
        {
            var constructing = _constructing ?? (_constructing = new HashSet<Factory>());
            if (!constructing.Add(factory))
                throw new ContainerException($"Recursive dependency detected while creating {factory.ImplementationType}.");
            try
            {
                if (factory.Made != null)
                    return factory.Made.Factory(factory.Made.Args.Select(arg => arg(request)).ToArray());

                var constructor = SelectConstructor(factory.ImplementationType);
                var args = constructor.GetParameters().Select(p => Resolve(p.ParameterType, request)).ToArray();
                try
                {
                    return constructor.Invoke(args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            finally
            {
                constructing.Remove(factory);
            }
        }

        private ConstructorInfo SelectConstructor(Type type)
        {
            var constructors = type.GetConstructors();
            if (_rules.FactoryMethod != FactoryMethod.ConstructorWithResolvableArguments)
                return constructors.Length == 1 ? constructors[0]
                    : throw new ContainerException($"Unable to select a constructor of {type}: it has {constructors.Length} public constructors.");

            return constructors
                .Select(c => new { Constructor = c, Parameters = c.GetParameters() })
                .Where(c => c.Parameters.All(p => CanResolve(p.ParameterType)))
                .OrderByDescending(c => c.Parameters.Length)
                .FirstOrDefault()?.Constructor
                ?? throw new ContainerException($"Unable to select a constructor of {type}: no public constructor has all its parameters registered ("
                    + string.Join("; ", constructors.Select(c => string.Join(", ", c.GetParameters().Where(p => !CanResolve(p.ParameterType)).Select(p => p.ParameterType.Name)))) + " missing).");
        }
    }
}

namespace ImTools
{
    public static class ArrayTools
    {
        /// <summary>Calls the action for each item of the array in order.</summary>
        public static void DoPer<T>(this T[] source, Action<T> action)
        {
            if (source == null) return;
            foreach (var item in source)
                action(item);
        }
    }
}
