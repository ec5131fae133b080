/*
 * Declares KeySequence, whose constructor stores the given state and records the current managed
 * thread id, with SeedArgument set by the caller.
 */
using System.Diagnostics;
using System.Threading;

internal static partial class KeySequences
{
	internal sealed partial class KeySequence : al<int>, ab, bg<int>, ba, ah
	{
		private int state;

		private int current;

		private int initialThreadId;

		private int seed;

		public int SeedArgument;

		[DebuggerHidden]
		public KeySequence(int state)
		{
			this.state = state;
			initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}
}
