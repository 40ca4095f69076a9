/*
 * Defines nested types for PlcMessages: numeric message-kind codes, a tick-stamped label, a tag
 * record pairing JSON with its address text and parsed address, a three-part device state, and the
 * builder hook of an async request routine.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace App.Core
{
	internal partial class PlcMessages
	{
		private partial struct RequestStateMachine : IAsyncStateMachine
		{
			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				// Hands the boxed machine to the builder so later resumptions run on that copy.
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Codes are explicit and sparse (ReadError is 311), so a cast integer may match no name.
		/// </summary>
		public enum MessageKind
		{
			Connect = 1,
			Disconnect = 2,
			Handshake = 11,
			ReadRequest = 31,
			ReadResponse = 32,
			ReadError = 311,
			WriteRequest = 41,
			WriteResponse = 42,
			WriteError = 51,
			Subscribe = 61,
			Unsubscribe = 62,
			Notify = 63,
			Heartbeat = 80,
			Shutdown = 81
		}

		public struct TimedEntry
		{
			public long Ticks;

			public string Label;
		}

		private struct TagReference
		{
			public JObject Document;

			public string AddressText;

			public IPS7Lnk.Advanced.PlcAddress Address;
		}

		public struct DeviceState
		{
			public ServerConfiguration Header;

			public SmallKeyBlock Body;

			public af Trailer;
		}
	}
}
