using System;
using System.Collections.Generic;

namespace Valvario.Common
{
	/// <summary>
	/// Holds a collection of comms messages, all messages should be the same connection type, but I guess it is possible one message could be a different connection type
	/// </summary>
	public class CommsMessageEventArgs : EventArgs
	{
		public ConnectionTypes ConnectionType { get; set; }

		/// <summary>
		/// The lock guards changes to the list only. The Messages getter reads it unlocked.
		/// </summary>
		private readonly object messagesLock = new object();
		private List<ICommsMessage> _messages;
		public IReadOnlyCollection<ICommsMessage> Messages
		{
			// Returns a read-only wrapper over the live list, so later adds show through it.
			get { return _messages.AsReadOnly(); }
		}



		public CommsMessageEventArgs()
		{
			_messages = new List<ICommsMessage>();
		}

		public CommsMessageEventArgs(ICommsMessage message)
		{
			ConnectionType = message.ConnectionType;
			_messages = new List<ICommsMessage>();
			lock (messagesLock)
			{
				_messages.Add(message);
			}
		}

		public void AddMessage(ICommsMessage message)
		{
			lock (messagesLock)
			{
				_messages.Add(message);
			}
			// The last message added sets ConnectionType for the whole collection.
			ConnectionType = message.ConnectionType;
		}

		public void RemoveMessage(ICommsMessage message)
		{
			lock (messagesLock)
			{
				// Remove only takes out the first matching entry. Missing items are ignored.
				if (_messages.Contains(message))
				{
					_messages.Remove(message);
				}
			}
		}


	}
}
