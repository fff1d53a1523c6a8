/*
 * Bridges Spectre.Console.Cli's registrar and resolver onto
 * Microsoft.Extensions.DependencyInjection. Registrations collect in the shared service
 * collection, and Build turns them into one provider that the resolver answers from and later
 * disposes. Every registration kind becomes a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Lets Spectre.Console.Cli build the commands from the services registered in Program.cs.
/// </summary>
public sealed class TypeRegistrar : ITypeRegistrar
{
    private readonly IServiceCollection _services;

    public TypeRegistrar(IServiceCollection services)
    {
        _services = services;
    }

    /// <summary>
    /// Registrations added after Build reach the collection but not the provider that was already
    /// built.
    /// </summary>
    public ITypeResolver Build() => new TypeResolver(_services.BuildServiceProvider());

    public void Register(Type service, Type implementation) => _services.AddSingleton(service, implementation);

    public void RegisterInstance(Type service, object implementation) => _services.AddSingleton(service, implementation);

    /// <summary>
    /// The registration is a singleton, so the factory runs once, on the first resolve.
    /// </summary>
    public void RegisterLazy(Type service, Func<object> factory) => _services.AddSingleton(service, _ => factory());
}

public sealed class TypeResolver : ITypeResolver, IDisposable
{
    private readonly ServiceProvider _provider;

    public TypeResolver(ServiceProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// A null type gives null. GetService also gives null for a type that was never registered,
    /// where GetRequiredService would throw.
    /// </summary>
    public object? Resolve(Type? type) => type == null ? null : _provider.GetService(type);

    public void Dispose() => _provider.Dispose();
}
