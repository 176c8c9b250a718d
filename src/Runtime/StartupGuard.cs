/*
 * Declares a class whose static Run method and constructors do nothing; NoInlining stops each call
 * from being inlined away.
 */
using System.Runtime.CompilerServices;

namespace Runtime
{
	internal class StartupGuard
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Run()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public StartupGuard()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static StartupGuard()
		{
		}

		private static bool done;
	}
}
