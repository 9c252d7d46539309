using System.Collections.Generic;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Answers one local HTTP request; the returned object is serialized as the JSON body, and an
    /// exception becomes a 500 with its message as the reason.
    /// </summary>
    internal delegate object RequestHandler(string path, Dictionary<string, string> query, string body);
}
