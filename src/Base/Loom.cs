using System;
using System.Collections.Generic;

namespace Typhoon.Client.Base
{
	/// <summary>
	/// Runs actions queued from any thread on the thread of the program's main loop.
	/// </summary>
	public static class Loom
	{
		private static List<Action> mActions = new List<Action>();

		public static void QueueOnMainThread(Action action)
		{
			lock (mActions)
				mActions.Add(action);
		}

		/// <summary>
		/// Called by the main loop: runs what is queued.
		/// </summary>
		public static void Update()
		{
			Action[] actions;
			lock (mActions)
			{
				actions = mActions.ToArray();
				mActions.Clear();
			}
			foreach (Action action in actions)
				action();
		}
	}
}
