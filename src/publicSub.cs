using System.Collections.Concurrent;
using System.Net.Sockets;

using System.Net.NetworkInformation;


namespace pandaWebDown
{
    public partial class publicSub
    {
    }
}
