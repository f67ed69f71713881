using System.Runtime.Remoting.Channels;

namespace Swaf.Remoting {
	/// <summary>
	/// An implementation of IServerChannelSinkProvider that returns instances of ServerSink.
	/// </summary>
	public class ServerSinkProvider : IServerFormatterSinkProvider , IServerChannelSinkProvider {
		protected IServerChannelSinkProvider m_next;

		public ServerSinkProvider() {
		}
		public ServerSinkProvider(System.Collections.IDictionary properties, System.Collections.ICollection providerData) {
		}
		/// <summary>
		/// Return the object of the ServerSink. We'll create two objects and return
        /// the first one in the push down list.
		/// </summary>
		public IServerChannelSink CreateSink(IChannelReceiver channel) {
			IServerChannelSink next = Next.CreateSink(channel);
			return new ServerSink(next, channel);
		}

		public void GetChannelData(IChannelDataStore channelData) {
			if (Next != null)
				Next.GetChannelData(channelData);
		}

		public IServerChannelSinkProvider Next {
			get { 
				return m_next;
			}
			set { 
				m_next = value;
            }
		}
	}
}
