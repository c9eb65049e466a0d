using System.Collections.Concurrent;
using System.Net.Sockets;

namespace ELDERO.Network.Server
{
}
