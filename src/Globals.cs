/*
 * Event that paces the accept loop: the loop resets it, and socket callbacks set it.
 */
using System.Threading;

namespace TcpIpManager
{
    public class Globals
    {
        public static ManualResetEvent AllDone = new ManualResetEvent(false);
    }
}
