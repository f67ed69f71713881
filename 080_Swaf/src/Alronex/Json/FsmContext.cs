/*
 * Bundles a return flag, next-state and stack numbers, and a Lexer reference.
 */
using System;
namespace Swaf.Json {
	internal class FsmContext {
		public Boolean Return;
		public Int32 NextState;
		public Lexer L;
		public Int32 StateStack;
	}
}
