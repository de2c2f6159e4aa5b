using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JalviRen
{
    /// <summary>
    /// Tells network failures in words a player can read.
    /// </summary>
    static class Network
    {
        /// <summary>One short sentence for the log and the screen.</summary>
        public static string Explain(Exception e)
        {
            // HttpClient tells its own time-out only as a cancelled task.
            if (e is TaskCanceledException)
                return "no answer in time";
            // A request that never reached the server wraps the socket's failure: a WebException on .NET Framework,
            // the SocketException itself on Mono.
            for (Exception x = e; x != null; x = x.InnerException)
                if (x is SocketException || (x is WebException && ((WebException)x).Status != WebExceptionStatus.ProtocolError))
                    return "no connection to the server (" + x.Message + ")";
            // An HTTP status arrives as EnsureSuccessStatusCode's message, which names it.
            return e.Message;
        }
    }
}
