namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Per-cluster hash key configuration: the extraction source. Parsed once at YAML load into this
    /// immutable value held by the cluster snapshot.
    /// </summary>
    public sealed class HashKeyConfig
    {
        /// <summary>Extraction source: <c>path</c> (default), <c>client_ip</c>, <c>user_principal</c>, <c>domain</c>, or <c>cookie</c>.</summary>
        public string Source
        {
            // A source value is a lower-case token matched by the loader.
            get;
            init;
        } = "path";

        /// <summary><c>cookie</c> source only: the cookie name to pin on. Ignored for every other source.</summary>
        public string? Name
        {
            // Required for the cookie source; read for no other source.
            get;
            init;
        }
    }
}
