using System;
using System.Diagnostics;

namespace Sollevia
{
	/// <summary>
	/// Helper class that provides a message logging and assertion facility
	/// </summary>
	static class Log
	{
		#region Assert
		/// <summary>
		/// Assertion hook; currently does nothing
		/// </summary>		
		[Conditional("DEBUG")]
		public static void Assert(bool condition)
		{
		}

		/// <summary>
		/// Assertion hook with a message; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Assert(bool condition, string message)
		{
		}

		/// <summary>
		/// Failed assertion hook; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Assert(string message)
		{
		}
		#endregion

		#region Error
		/// <summary>
		/// Formatted error hook; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Error(string message, params object[] args)
		{
		}

		/// <summary>
		/// Logs an error message
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Error(string message)
		{
			// In DEBUG builds this writes the error to the console and then breaks into an
			// attached debugger. The Conditional attribute removes the call in other builds.
			Console.Write("ERROR: ");
			Console.WriteLine(message);
			Debugger.Break();
		}
		#endregion

		#region Warning
		/// <summary>
		/// Formatted warning hook; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Warning(string message, params object[] args)
		{
		}

		/// <summary>
		/// Warning hook; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Warning(string message)
		{
		}
		#endregion

		#region Trace
		/// <summary>
		/// Formatted trace hook; currently does nothing
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Trace(string message, params object[] args)
		{
		}

		/// <summary>
		/// Logs a message
		/// </summary>	
		[Conditional("DEBUG")]
		public static void Trace(string message)
		{
			// Each trace line is prefixed with the current time of day.
			Console.Write(DateTime.Now.TimeOfDay);
			Console.Write(": ");
			Console.WriteLine(message);
		}
		#endregion
	}
}
