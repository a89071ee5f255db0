using System;
using SBM.Logging;

namespace Neon.Debug
{
	/// <summary>
	/// A simple logger for SBM which prints the logs to the system console. This logger also allows you to specify another logger in the constructor, this logger will be called
	/// after this logger's logic executes.
	/// </summary>
	public sealed class ConsoleLogger : ISBMLog
	{
		ISBMLog _internalLogger;

		/// <summary>
		/// Creates a console logger.
		/// </summary>
		public ConsoleLogger()
		{
			_internalLogger = null;
		}

		/// <summary>
		/// Creates a console logger which will also call methods on the specified logger.
		/// </summary>
		/// <param name="internalLogger">The external logger whose methods will be called after logic on this logger is executed.</param>
		public ConsoleLogger(ISBMLog internalLogger)
		{
			_internalLogger = internalLogger;
		}

		/// <summary>
		/// Called to print a log.
		/// </summary>
		/// <param name="format">The message to be logged.</param>
		/// <param name="args">Any arguments the will formatted into the message.</param>
		public void Log(string format, params object[] args)
		{
			if (args != null && args.Length > 0) Console.WriteLine(string.Format(format, args));
			else Console.WriteLine(format);

			_internalLogger?.Log(format, args);
		}

		/// <summary>
		/// Called to print an error log.
		/// </summary>
		/// <param name="format">The message to be logged.</param>
		/// <param name="args">Any arguments the will formatted into the message.</param>
		public void LogError(string format, params object[] args)
		{
			if (args != null && args.Length > 0) Console.WriteLine("[ERROR] " + string.Format(format, args));
			else Console.WriteLine("[ERROR] " + format);

			_internalLogger?.LogError(format, args);
		}

		/// <summary>
		/// Called to print an exception.
		/// </summary>
		/// <param name="exception">The exception to be printed.</param>
		public void LogException(Exception exception)
		{
			Console.WriteLine("[ERROR] " + string.Format("{0}\n{1}", exception.Message, exception.StackTrace));

			_internalLogger?.LogException(exception);
		}

		/// <summary>
		/// Called to print an exception log.
		/// </summary>
		/// <param name="format">The message to be logged.</param>
		/// <param name="args">Any arguments the will formatted into the message.</param>
		public void LogException(string format, params object[] args)
		{
			if (args != null && args.Length > 0) Console.WriteLine("[ERROR] " + string.Format(format, args));
			else Console.WriteLine("[ERROR] " + format);

			_internalLogger?.LogException(format, args);
		}

		/// <summary>
		/// Called to print a warning.
		/// </summary>
		/// <param name="format">The message to be logged.</param>
		/// <param name="args">Any arguments the will formatted into the message.</param>
		public void LogWarning(string format, params object[] args)
		{
			if (args != null && args.Length > 0) Console.WriteLine("[WARNING] " + string.Format(format, args));
			else Console.WriteLine("[WARNING] " + format);

			_internalLogger?.LogWarning(format, args);
		}

		/// <summary>
		/// Sets the log level of SBM.
		/// </summary>
		/// <param name="level">The level of logging that SBM should do in console.</param>
		public void SetLogLevel(LogLevel level)
		{
			_internalLogger?.SetLogLevel(level);
		}

		/// <summary>
		/// Sets the user associated with this system's log.
		/// </summary>
		/// <param name="userID">Id of the user that should be shown in console messages.</param>
		public void SetUserID(int userID)
		{
			_internalLogger?.SetUserID(userID);
		}
	}
}
