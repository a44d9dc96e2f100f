/*
 * An immutable name and value; ToString joins them with ": " as one header line without its CR LF.
 */
namespace Titanium.Web.Proxy.Models
{
    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }
}
