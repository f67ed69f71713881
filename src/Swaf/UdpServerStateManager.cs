using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Text;
using System.Collections;
using Swaf;
using Swaf.Container;
using Swaf.Crypto;

namespace Swaf
{
	public class UdpServerStateManager : IServerStateManager
	{
		//
		// Server state manager implementation
		//

		// Construct the UDP server
		public UdpServerStateManager(string identity, string multiCastGroupIP, int portNum, int ttlDistance, string cryptoKeyName)
		{
			lock (s_allStateManagers)
			{
				s_allStateManagers.Add(this);
			}

			m_identity = identity == null ? "" : identity;
			m_cryptoKeyName = cryptoKeyName;

			if (m_cryptoKeyName != null)
			{
				m_crypto = ((INameAddressSupport)Application.globalApp.appData).get("sysObjs-Crypto") as ICryptoManager;
			}

			m_portNum = portNum;
			m_multiCastGroupEndPoint = new IPEndPoint(IPAddress.Parse(multiCastGroupIP), portNum);
			m_ttlDistance = ttlDistance;

			// Start our listener
			m_multiCast = new AdvUdpClient(portNum);
			m_multiCast.JoinMulticastGroup(m_multiCastGroupEndPoint.Address);

			Thread udpListener = new Thread(new ThreadStart(listener));
			udpListener.ApartmentState = ApartmentState.MTA;
			udpListener.Start();

			Thread missingBlockChecker = new Thread(new ThreadStart(checkForMissingBlocks));
			missingBlockChecker.ApartmentState = ApartmentState.MTA;
			missingBlockChecker.Start();
		}

		// Register a message handler
		public void registerMessageHandler(processMessage handler)
		{
			m_globalHandler = handler;
		}

		public void registerMessageHandler(string msgType, processMessage handler)
		{
			m_handlers[msgType] = handler;
		}

		public void unregisterMessageHandler(string msgType)
		{
			if (msgType == null)
			{
				m_globalHandler = null;
				return;
			}

			if (m_handlers.Contains(msgType))
				m_handlers.Remove(msgType);
		}

		// Stop
		public void stop()
		{
			if (m_multiCast != null)
			{
				// Just in case two threads are trying to close at the same time
				lock (this)
				{
					if (m_multiCast != null)
					{
						m_multiCast.DropMulticastGroup(this.m_multiCastGroupEndPoint.Address);
						m_multiCast.Close();
						m_multiCast = null;
						lock (s_allStateManagers)
						{
							s_allStateManagers.Remove(this);
						}
					}
				}
			}


		}

		// Send a chunk of data to the actual service
		public void sendMessage(string msgType, string message)
		{
			StringBuilder buffer = new StringBuilder(m_identity.Length + message.Length + msgType.Length + 10);

			buffer.Append(m_identity);
			buffer.Append(":");
			buffer.Append(msgType);

			// S to indicate string type
			buffer.Append(":S");
			buffer.Append(message);

			sendMessage(System.Text.Encoding.UTF8.GetBytes(buffer.ToString()));

		}

		// Send a chunk of data to the actual service
		public void sendMessage(string msgType, object anObject)
		{
			if (anObject is string)
			{
				sendMessage(msgType, (string) anObject);
				return;
			}

			// Otherwise it is so we treat as a struct
			MemoryStream item = new MemoryStream();

			StringBuilder buffer = new StringBuilder(msgType.Length + m_identity.Length + 10);

			// Pack our identity, message type and 'N' to indicate the incoming objet is an 'object'
			buffer.Append(m_identity).Append(":").Append(msgType).Append(":N");
			byte[] outBuffer = System.Text.Encoding.UTF8.GetBytes(buffer.ToString());

			// write our message header details
			item.Write(outBuffer, 0, outBuffer.Length);
			BinFormatter.Serialize(item, anObject);

			// Send our message
			sendMessage(item.ToArray());
		}

		// Send a chunk of data to the actual service
		public void sendMessage(string msgType, byte[] message)
		{
			byte[] outBuffer = new byte[m_identity.Length + message.Length + msgType.Length + 3];

			StringBuilder buffer = new StringBuilder(m_identity.Length + msgType.Length + 10);

			buffer.Append(m_identity).Append(":").Append(msgType).Append(":B");
			System.Text.Encoding.UTF8.GetBytes(buffer.ToString(), 0, buffer.Length, outBuffer, 0);
			Array.Copy(message, 0, outBuffer, buffer.Length, message.Length);

			sendMessage(outBuffer);
		}

		protected void sendMessage(byte[] msg)
		{
			if (m_crypto != null)
			{
				msg = m_crypto.encrypt(m_cryptoKeyName, msg);
			}

			string msgId = Guid.NewGuid().ToString();
			m_pastSentMessages.put(msgId, msg, "expire in 1 min");

			// Now chop it up and send in buffer sizes to allow the listener to pick it up
			int chunks = calcNumChunks(msg);

			// First write the start block
			writeMessageBlock(msgId, msg, 0, chunks + 2);

			int pointer;
			for (pointer = 1; pointer <= chunks; pointer++)
			{
				writeMessageBlock(msgId, msg, pointer, chunks + 2);
			}

			// Now the end block
			writeMessageBlock(msgId, msg, chunks + 1, chunks + 2);

		} // protected void SendMessage(byte[] msg)

		protected int calcNumChunks(byte[] msg)
		{
			int chunks = msg.Length / s_maxDatagramSize;
			if (msg.Length % s_maxDatagramSize > 0)
			{
				chunks++;
			}
			return chunks;
		}

		protected void writeMessageBlock(string msgId, byte[] msg, int blockNum, int totalBlocks)
		{
			writeMessageBlock(msgId, msg, blockNum, totalBlocks, m_multiCastGroupEndPoint);
		}

		protected void writeMessageBlock(string msgId, byte[] msg, int blockNum, int totalBlocks, IPEndPoint dest)
		{
			StringBuilder header = new StringBuilder();
			header.Append(msgId);
			header.Append(":");
			header.Append(blockNum);
			header.Append(":");
			header.Append(totalBlocks);
			header.Append(":");

			byte[] writeBuffer = null;

			if (blockNum == 0 || blockNum == (totalBlocks - 1))
			{
				writeBuffer = new byte[header.Length];
				System.Text.Encoding.UTF8.GetBytes(header.ToString(), 0, header.Length, writeBuffer, 0);
			}
			else
			{
				int datagramSize = (blockNum == (totalBlocks - 2) ? Math.Abs(msg.Length - (s_maxDatagramSize * (totalBlocks - 3))) : s_maxDatagramSize);

				writeBuffer = new byte[header.Length + datagramSize];
				System.Text.Encoding.UTF8.GetBytes(header.ToString(), 0, header.Length, writeBuffer, 0);
				int offset = (blockNum - 1) * s_maxDatagramSize;
				Array.Copy(msg, offset, writeBuffer, header.Length, datagramSize);

			}

			m_multiCast.Send(writeBuffer, writeBuffer.Length, dest);

		} // protected int writeMessageBlock(...)

		// Shutdown all servers that are still registered
		public static void stopAll()
		{
			lock (s_allStateManagers)
			{
				foreach (UdpServerStateManager stateManager in new ArrayList(s_allStateManagers))
				{
					stateManager.stop();
				}

				s_allStateManagers.Clear();
			}

		} // public static void StopAll()

		// Lazy-load BinFormatter. Do this when/if we need it and not just always.

		protected BinaryFormatter BinFormatter
		{
			get
			{
				if (m_binFormatter == null)
				{
					lock (this)
					{
						if (m_binFormatter == null)
						{
							m_binFormatter = new BinaryFormatter();
						}
					}
				}
				return (m_binFormatter);
			}
		}

		// Simple thread that just continually (within reason, of course) 
		protected void checkForMissingBlocks()
		{
			while (m_multiCast != null)
			{
				Thread.Sleep(250);		// Sleep 1/4 second between checks

				// This isn't a great structure for this operation because if we have say 500 incomplete messages it could take a while
				// to go through them all, but it's the best we can do for the moment
				// listener() might be trying to add new entries which will block until we're done with m_receivedMessages, and the other
				// thread isn't going to be pleased
				lock (m_receivedMessages)
				{
					foreach (MessageBlocks message in m_receivedMessages.Values)
					{
						// If our message is incomplete and it's been more than five seconds since the last message a packet, let's assume one got lost
						if (message.Blocks.Count < message.TotalBlocks)
						{
							TimeSpan timeSinceLastMessage = DateTime.Now - message.LastMessage;
							if (timeSinceLastMessage.Seconds > 5)
							{
								message.LastAttempt = DateTime.Now;

								// If we've discarded thirty seconds without getting all packeets, we'll consider the message lost
								if ((message.LastAttempt - message.LastMessage).Seconds > 30)
								{
									m_receivedMessages.Remove(message.MessageId);
									Application.globalApp.Log.write("Server state manager id '{0}' throwing out message id '{1}' due to inability to retrieve all blocks", m_identity, message.MessageId);
									break;
								}

								int missingBlock = 0;

								foreach (BlockInfo block in message.Blocks.Values)
								{
									if (block.BlockNum != missingBlock)
									{
										for (int pointer = missingBlock; pointer < block.BlockNum; pointer++)
											requestBlockResend(message, pointer);
									}

									missingBlock = block.BlockNum + 1;
								} // foreach (BlockInfo block in message.Blocks)

								for (int pointer = missingBlock; pointer < message.TotalBlocks; pointer++)
									requestBlockResend(message, pointer);
							} // if (timeSinceLastMessage.Seconds > 5)
						} // if (message.Blocks.Count < message.TotalBlocks)

					} // foreach (MessageBlocks message in m_receivedMessages.Values)
				}
			} // while (true)
		} // protected void checkForMissingBlocks()

		// Asks the sender of a message to resend a single block
		private void requestBlockResend(MessageBlocks message, int missingBlockNum)
		{
			// The messages look like: '{sender-id}:______RSND______:{message-id}:{block-number}'
			// with 'S' to indicate a string type
			StringBuilder blockInfo = new StringBuilder(1000);
			blockInfo.Append(m_identity).Append(":").Append(s_resendBlockMsg).Append(":S");
			blockInfo.Append(message.MessageId).Append(":").Append(missingBlockNum).Append(":");

			byte[] outBuffer = System.Text.Encoding.UTF8.GetBytes(blockInfo.ToString());
			AdvUdpClient client = m_multiCast;
			if (client != null)
				client.Send(outBuffer, outBuffer.Length, message.SourceIP);
		}

		// This is the thread that listens for broadcast packets
		protected void listener()
		{
			try
			{
				while (true)
				{
					try
					{
						IPEndPoint source = null;

						byte[] receivedData = m_multiCast.Receive(ref source);

						// Lock it until we're done how we're working with it -- we don't want
						// everything to happen multiple times

						lock (m_receivedMessages)
						{
							int pointer = 0;
							int dataPointer = 0;
							bool resendRequest = false;
							BlockInfo messageInfo = new BlockInfo();

							// First extract the message ID
							for (pointer = 0; pointer < receivedData.Length; pointer++)
							{
								if (receivedData[pointer] == (byte)':')
								{
									messageInfo.MsgId = System.Text.Encoding.UTF8.GetString(receivedData, dataPointer, pointer - dataPointer);
									pointer = pointer + 1;
									dataPointer = pointer;
									break;
								}
							}

							// Now extract the block number
							for (; pointer < receivedData.Length; pointer++)
							{
								if (receivedData[pointer] == (byte)':')
								{

									string blockNum = System.Text.Encoding.UTF8.GetString(receivedData, dataPointer, pointer - dataPointer);

									// If this a request by another server to resend a block?
									if (blockNum == s_resendBlockMsg)
									{
										// Only requests from servers with our identity are handled
										if (messageInfo.MsgId == m_identity)
											resend(System.Text.Encoding.UTF8.GetString(receivedData, pointer + 2, receivedData.Length - pointer - 2), source);

										resendRequest = true;
										break;
									}

									messageInfo.BlockNum = int.Parse(blockNum);
									pointer = pointer + 1;
									dataPointer = pointer;
									break;

								}
							}

							if (resendRequest)
								continue;

							// Now extract the total number of blocks
							for (; pointer < receivedData.Length; pointer++)
							{
								if (receivedData[pointer] == (byte)':')
								{
									messageInfo.TotalBlocks = int.Parse(System.Text.Encoding.UTF8.GetString(receivedData, dataPointer, pointer - dataPointer));
									pointer = pointer + 1;
									dataPointer = pointer;
									break;
								}
							}

							// Immediately after this is the data
							messageInfo.blockData = new byte[receivedData.Length - dataPointer];
							Array.Copy(receivedData, dataPointer, messageInfo.blockData, 0, receivedData.Length - dataPointer);

							// Retrieve the message stack (that's all downloaded thus far) for this message id
							// If it's the first message block, we should have no knowledge of it
							MessageBlocks messageBlocks;

							messageBlocks = (MessageBlocks) ((INameAddressSupport)m_receivedMessages).get(messageInfo.MsgId);
							if (messageBlocks == null)
							{
								messageBlocks = new MessageBlocks();
								messageBlocks.MessageId = messageInfo.MsgId;
								messageBlocks.TotalBlocks = messageInfo.TotalBlocks;
								messageBlocks.SourceIP = source;
								((INameAddressSupport)m_receivedMessages).put(messageInfo.MsgId, messageBlocks);
							}

							messageBlocks.Blocks[messageInfo.BlockNum] = messageInfo;
							messageBlocks.LastAttempt = messageBlocks.LastMessage = DateTime.Now;

							// If we have all block messages, we should process it and remove it from the list
							if (messageBlocks.Blocks.Count == messageInfo.TotalBlocks)
							{
								m_receivedMessages.Remove(messageBlocks.MessageId);
								processReceivedMessage(messageBlocks);
							}
						}

					}
					catch (System.Net.Sockets.SocketException)
					{
						// UDP net errors we simply ignore and assume it will work next time....	
					}
					catch (FormatException)
					{
						// Datagrams that don't follow our block format are ignored
					}
					catch (OverflowException)
					{
						// Datagrams that don't follow our block format are ignored
					}
					catch (NullReferenceException)
					{
						if (m_multiCast == null)
							throw;
						Application.globalApp.Log.write("Server state manager id '{0}' hit a null reference while processing a received message", m_identity);
					}
				}
			}
			catch (ObjectDisposedException)
			{
				// These exceptions we can just ignore because they are dealing with shutting down the UDP server
			}
			catch (NullReferenceException)
			{
				// Occasionaly these decide to show up as well during shutdown, but again, they're just shutdown exceptions
			}

		} // listener()

		protected void processReceivedMessage(MessageBlocks msg)
		{
			int offset = 0;
			byte[] combinedData = null;
			int messageLength = 0;
			foreach (BlockInfo block in msg.Blocks.Values)
			{
				if (block.BlockNum != 0 && block.BlockNum != (block.TotalBlocks + 1))
					messageLength += block.blockData.Length;
			}

			combinedData = new byte[messageLength];

			// Copy data block by block together -- skip blocks 0 and (TotalBlocks + 1) -- those are just headers
			foreach (BlockInfo block in msg.Blocks.Values)
			{
				if (block.BlockNum != 0 && block.BlockNum != (block.TotalBlocks + 1))
				{
					Array.Copy(block.blockData, 0, combinedData, offset, block.blockData.Length);
					offset += block.blockData.Length;
				}
			}

			processReceivedMessage(combinedData, msg.SourceIP);

		} // protected void processReceivedMessage(MessageBlock []msg)

		protected void processReceivedMessage(byte[] request, IPEndPoint source)
		{
			if (m_crypto != null)
			{
				request = m_crypto.decrypt(m_cryptoKeyName, request);
			}

			string message = null;
			int pointer = 0;
			int dataPointer = 0;
			char msgEncoding = 'x';
			string sourceId = null;

			// Unpack our identity (sender)
			for (; pointer < request.Length; pointer++)
			{
				if (request[pointer] == (byte)':')
				{
					sourceId = System.Text.Encoding.UTF8.GetString(request, 0, pointer);
					dataPointer = pointer = pointer + 1;
					break;
				}
			}

			if (sourceId != m_identity)
				return;

			// Unpack our message type (e.g. CacheServer:UserLogon)
			for (; pointer < request.Length; pointer++)
			{
				if (request[pointer] == (byte)':')
				{
					message = System.Text.Encoding.UTF8.GetString(request, dataPointer, pointer - dataPointer);
					msgEncoding = (char)request[pointer + 1];
					dataPointer = pointer + 2;
					break;
				}
			}

			// Did we get a message type?
			if (message == null)
				return;

			// Find our message handler
			processMessage handler = m_handlers[message] as processMessage;

			// If we didn't find a message handler (our own or a global handler), we should take appropriate action
			if (handler == null && m_globalHandler == null)
			{
				Application.globalApp.Log.write("No handler for message type {0} received by UdpServerStateManager from caller {1}", message, source);
				return;
			}

			// Unpack the serialized object
			object udpMsg = null;

			switch (msgEncoding)
			{
				case 'N':
					MemoryStream objectBytes = new MemoryStream(request.Length);
					objectBytes.Write(request, dataPointer, request.Length - dataPointer);
					objectBytes.Position = 0;
					udpMsg = BinFormatter.Deserialize(objectBytes);
					break;

				case 'B':
					byte[] data = new byte[request.Length - dataPointer];
					Array.Copy(request, dataPointer, data, 0, request.Length - dataPointer);
					udpMsg = data;
					break;

				case 'S':
					udpMsg = System.Text.Encoding.UTF8.GetString(request, dataPointer, request.Length - dataPointer);
					break;

				default:
					Application.globalApp.Log.write("Unexpect format of '{0}' received by UdpServerStateManager from caller {1}", msgEncoding, source);
					break;
			}

			if (message == s_resendBlockMsg)
			{
				resend((string)udpMsg, source);
				return;
			}

			// If it's for us, process it
			if (handler != null)
				handler(message, udpMsg);

			if (m_globalHandler != null)
				m_globalHandler(message, udpMsg);

		} // private void processReceivedMessage(byte[] request) 

		protected void resend(string data, IPEndPoint source)
		{
			char[] splitter = new char[1];
			splitter[0]=':';
			string [] parsedData = data.Split(splitter);
			byte[] sentMessage = (byte[]) m_pastSentMessages.get(parsedData[0]);
			if (sentMessage != null)
			{
				int blockNum = int.Parse(parsedData[1]);
				writeMessageBlock(parsedData[0], sentMessage, blockNum, this.calcNumChunks(sentMessage) + 2, source);
			}
		}

		protected string m_cryptoKeyName;
		
		protected class MessageBlocks
		{
			public DateTime LastMessage;
			public DateTime LastAttempt;
			public SortedList Blocks = new SortedList();
			public string MessageId;
			public int TotalBlocks;
			public IPEndPoint SourceIP;

		} // inner class MessageBlocks

		protected class BlockInfo
		{
			public string MsgId;
			public int BlockNum;
			public int TotalBlocks;
			public byte[] blockData;

		} // inner class BlockInfo

		protected AdvUdpClient m_multiCast;
		protected IDictionary m_handlers = new Hashtable();
		protected processMessage m_globalHandler;
		protected INameAddressSupport m_pastSentMessages = new FlexiMap();
		protected IMap m_receivedMessages = new FlexiMap();
		protected IPEndPoint m_multiCastGroupEndPoint;
		protected int m_portNum;
		protected int m_ttlDistance;
		protected ICryptoManager m_crypto;
		private static string s_resendBlockMsg = "______RSND______";
		private static int s_maxDatagramSize = 60000;

		// This is just here so we can friendly close all the udp servers we started in particular
		private static IList s_allStateManagers = new ArrayList();

		// The internal deserializer thats used to unpack objects
		protected BinaryFormatter m_binFormatter = null;

		// Just used to identify us when logging and for incoming messages
		protected string m_identity;

	} // public class UdpServerStateManager
} // namespace Swaf
