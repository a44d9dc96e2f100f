/*
 * Configuration contracts: a provider exposes the current snapshot and takes change subscriptions,
 * filters rewrite a snapshot asynchronously, and validators return error messages.
 */
namespace Titanium.Web.Proxy.Abstractions.Configuration;

public interface IProxyConfigProvider
{
    ProxyConfigSnapshot Current { get; }
    IDisposable Subscribe(Action<ProxyConfigSnapshot> onChange);
}

public interface IProxyConfigFilter
{
    ValueTask<ProxyConfigSnapshot> ApplyAsync(ProxyConfigSnapshot snapshot, CancellationToken cancellationToken);
}

public interface IProxyConfigValidator
{
    IReadOnlyList<string> Validate(ProxyConfigSnapshot snapshot);
}
