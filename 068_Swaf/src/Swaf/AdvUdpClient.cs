using System.Net;
using System.Net.Sockets;

namespace Swaf
{
	// Simple class just to set up reuse of the UDP port
	public class AdvUdpClient : System.Net.Sockets.UdpClient
	{
		public AdvUdpClient(int port) : base ()
		{
			// ReuseAddress must be set before Bind, or it has no effect on this port.
			Client.SetSocketOption (SocketOptionLevel.Socket,	SocketOptionName.ReuseAddress, 1);
			Client.Bind (new IPEndPoint (IPAddress.Any, port));
		}
	
	}
}
