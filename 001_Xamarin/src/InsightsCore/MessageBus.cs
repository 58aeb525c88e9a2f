/*
 * Keeps a list of actions per event. AddListener appends under a lock, and Publish starts each
 * listener of the event as its own task, so publishing does not wait for them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Internal publish/subscribe of MessageBusEvents; listeners run on the thread pool.
	/// </summary>
	internal static class MessageBus
	{
		static readonly Dictionary<MessageBusEvent, List<Action>> listeners = new Dictionary<MessageBusEvent, List<Action>> ();

		public static void AddListener (MessageBusEvent messageBusEvent, Action listener)
		{
			lock (listeners) {
				List<Action> list;
				// The first listener of an event creates its list; adding an action twice makes it
				// run twice.
				if (!listeners.TryGetValue (messageBusEvent, out list))
					listeners [messageBusEvent] = list = new List<Action> ();
				list.Add (listener);
			}
		}

		public static void Publish (MessageBusEvent messageBusEvent)
		{
			lock (listeners) {
				List<Action> list;
				// An event with no listeners is ignored.
				if (!listeners.TryGetValue (messageBusEvent, out list))
					return;
				foreach (var listener in list)
					Task.Factory.StartNew (listener);
			}
		}
	}
}
