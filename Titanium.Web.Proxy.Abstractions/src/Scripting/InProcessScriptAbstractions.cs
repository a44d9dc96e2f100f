/*
 * Script options: the action a script returns, the phases it hooks, and whether bodies are
 * streamed or buffered.
 */
namespace Titanium.Web.Proxy.Abstractions.Scripting;

public enum ScriptAction
{
    Continue, Pause, Deny
}

[Flags]
public enum ScriptPhases
{
    None = 0,
    RequestHeaders = 1 << 0,
    RequestBody = 1 << 1,
    ResponseHeaders = 1 << 2,
    ResponseBody = 1 << 3,
    RequestTrailers = 1 << 4,
    ResponseTrailers = 1 << 5,
    Log = 1 << 6,
    /// <summary>
    /// All sets the seven phase bits, 1 through 64, for a value of 127.
    /// </summary>
    All = RequestHeaders | RequestBody | ResponseHeaders | ResponseBody
        | RequestTrailers | ResponseTrailers | Log
}

public enum ScriptBodyMode
{
    Streaming, Buffered
}
