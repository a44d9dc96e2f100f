/*
 * Finds, checks and creates middleware plugin classes from an assembly. TryResolve lists the
 * assembly's types and picks either the class named by its full type name or the single public
 * concrete IProxyMiddleware class. It passes that class to Accept, which checks concreteness, the
 * interface, a usable public constructor and the declared contract version. Create then
 * instantiates a resolved type, preferring the settings-dictionary constructor. Probe loads an
 * assembly into its own load context, runs TryResolve, unloads it again, and turns load failures
 * into a reason string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Titanium.Web.Proxy.Abstractions.Middleware;

namespace Titanium.Web.Proxy.Abstractions.Plugins
{
    /// <summary>
    /// Chooses and instantiates the plugin class inside a plugin assembly. Shared by the host's config
    /// validation, its plugin manager and the <c>middleware test --env</c> CLI so all three enforce one
    /// rule: constructor (<see cref="IReadOnlyDictionary{TKey,TValue}"/>) or parameterless.
    /// </summary>
    public static class PluginTypeResolver
    {
        public static bool TryResolve(Assembly assembly, string? typeName, out Type? type, out string? error)
        {
            ArgumentNullException.ThrowIfNull(assembly);
            type = null;
            error = null;

            Type[] candidates;
            try
            {
                // GetTypes throws ReflectionTypeLoadException when any type's dependencies fail to
                // load; only the first loader message is reported.
                candidates = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                error = "its types could not be loaded: " + (ex.LoaderExceptions.FirstOrDefault()?.Message ?? ex.Message);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(typeName))
            {
                // An explicit name is matched ordinally against FullName, so namespace and case
                // must match exactly, and nested types need their plus-sign form.
                Type? named = candidates.FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.Ordinal));
                if (named == null)
                {
                    error = $"the assembly has no type '{typeName}'";
                    return false;
                }

                // A named type skips the public-class filter below but still goes through Accept.
                return Accept(named, out type, out error);
            }

            // IsPublic is false for nested types, so discovery only considers top-level public
            // classes.
            List<Type> plugins = candidates
                .Where(t => t is { IsClass: true, IsAbstract: false, IsPublic: true }
                            && typeof(IProxyMiddleware).IsAssignableFrom(t))
                .ToList();

            if (plugins.Count == 0)
            {
                error = "the assembly has no public class that implements IProxyMiddleware";
                return false;
            }

            // Ambiguity is an error rather than a guess; the message lists every candidate so the
            // operator can set typeName.
            if (plugins.Count > 1)
            {
                error = $"the assembly has several plugin classes ({string.Join(", ", plugins.Select(t => t.FullName))}); set typeName";
                return false;
            }

            return Accept(plugins[0], out type, out error);
        }

        /// <summary>Creates the resolved plugin, handing it the options dictionary when it takes one.</summary>
        public static IProxyMiddleware Create(Type type, IReadOnlyDictionary<string, string>? settings)
        {
            ArgumentNullException.ThrowIfNull(type);
            // A missing settings map becomes an empty dictionary, so a settings constructor never
            // receives null.
            IReadOnlyDictionary<string, string> options = settings ?? new Dictionary<string, string>(0);
            ConstructorInfo? settingsCtor = type
                .GetConstructor(new[] { typeof(IReadOnlyDictionary<string, string>) });

            // The settings constructor wins when both constructors exist; Create performs none of
            // Accept's checks.
            return (settingsCtor != null
                               ? settingsCtor.Invoke(new object[] { options })
                               : Activator.CreateInstance(type))
                   is IProxyMiddleware plugin
                ? plugin
                : throw new InvalidOperationException($"{type.FullName} did not produce an {nameof(IProxyMiddleware)}.");
        }

        /// <summary>
        /// Isolated, uncached import + resolve probe of a plugin assembly — shared by the CLI <c>--probe</c>
        /// path and the management API so both see the class the host itself will load (contract-version gate
        /// included). Returns null when the type resolves, otherwise a human-readable reason.
        /// </summary>
        public static string? Probe(string? assemblyPath, string? typeName)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return "no assembly path is set";
            }

            string path = Path.GetFullPath(assemblyPath);
            if (!File.Exists(path))
            {
                return $"assembly '{assemblyPath}' does not exist";
            }

            // Each call gets a fresh load context, and the finally block unloads it whether
            // resolution succeeds, fails or throws.
            PluginLoadContext context = new PluginLoadContext("probe:" + Path.GetFileName(path), path);
            try
            {
                // A whitespace-only typeName is passed as null, so it triggers discovery the same
                // as an unset name.
                return TryResolve(context.LoadPluginAssembly(), string.IsNullOrWhiteSpace(typeName) ? null : typeName, out _, out string? error)
                    ? null
                    : error;
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or IOException or UnauthorizedAccessException)
            {
                // Only these load-related exceptions become a reason string; any other exception
                // propagates after the context is unloaded.
                return $"assembly '{assemblyPath}' cannot be loaded: {ex.Message}";
            }
            finally
            {
                context.Unload();
            }
        }

        /// <summary>Every relevant static-validation rule applied to one candidate class.</summary>
        private static bool Accept(Type candidate, out Type? type, out string? error)
        {
            type = null;
            error = null;

            if (candidate is not { IsClass: true, IsAbstract: false })
            {
                error = $"'{candidate.FullName}' is not a concrete class";
                return false;
            }

            if (!typeof(IProxyMiddleware).IsAssignableFrom(candidate))
            {
                error = $"'{candidate.FullName}' does not implement IProxyMiddleware";
                return false;
            }

            // GetConstructor with a type array finds only public instance constructors, which
            // matches the error text below.
            bool hasSettingsCtor = candidate
                .GetConstructor(new[] { typeof(IReadOnlyDictionary<string, string>) })
                != null;
            bool hasParameterless = candidate.GetConstructor(Type.EmptyTypes) != null;
            if (!hasSettingsCtor && !hasParameterless)
            {
                error = $"'{candidate.FullName}' needs a public constructor that takes IReadOnlyDictionary<string,string> or no arguments";
                return false;
            }

            // A class without the attribute counts as version 1.
            int declared = DeclaredVersion(candidate);
            // Both bounds come from ProxyPluginContract, so a class declaring an older or newer
            // contract is rejected before it is ever instantiated.
            if (declared < ProxyPluginContract.MinimumSupportedVersion || declared > ProxyPluginContract.CurrentVersion)
            {
                error = $"'{candidate.FullName}' declares plugin contract version {declared}; " +
                        $"this host supports {ProxyPluginContract.MinimumSupportedVersion} to {ProxyPluginContract.CurrentVersion}";
                return false;
            }

            type = candidate;
            return true;
        }

        private static int DeclaredVersion(Type candidate)
        {
            foreach (CustomAttributeData attribute in candidate.GetCustomAttributesData())
            {
                // The attribute is matched by full type name over CustomAttributeData, so it is
                // recognised without constructing it, even when the plugin's attribute type is a
                // different loaded copy than the host's. Only a single int constructor argument
                // counts as a version.
                if (string.Equals(attribute.AttributeType.FullName, typeof(ProxyPluginAttribute).FullName, StringComparison.Ordinal)
                    && attribute.ConstructorArguments.Count == 1
                    && attribute.ConstructorArguments[0].Value is int version)
                {
                    return version;
                }
            }

            return 1;
        }
    }
}
