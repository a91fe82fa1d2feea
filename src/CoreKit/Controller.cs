using System;

namespace TELTATRO.CoreKit
{
	#region LogEntry

	/// <summary>
	/// One log message
	/// </summary>
	public class LogEntry
	{
		private int mErrorID = 0;
		private string mMessage = null;
		private string mFile = null;
		private string mSubsystem = null;

		/// <summary> The message's id </summary>
		public int ErrorID
		{
			get { return mErrorID; }
			set { mErrorID = value; }
		}

		/// <summary> The message's text </summary>
		public string Message
		{
			get { return mMessage; }
			set { mMessage = value; }
		}

		/// <summary> The file that the message is about </summary>
		public string File
		{
			get { return mFile; }
			set { mFile = value; }
		}

		/// <summary> The part of the program that logs the message </summary>
		public string Subsystem
		{
			get { return mSubsystem; }
			set { mSubsystem = value; }
		}
	}

	#endregion LogEntry

	#region ILogController

	/// <summary>
	/// Takes the warnings of a controller
	/// </summary>
	public interface ILogController
	{
		/// <summary> Takes one warning </summary>
		void LogWarning(LogEntry e);
	}

	#endregion ILogController

	#region ExecContext

	/// <summary>
	/// The context that a controller runs in; its warnings go to standard error
	/// </summary>
	public class ExecContext
	{
		/// <summary>
		/// Writes one line for the warning, with its subsystem, id, file and message
		/// </summary>
		public void LogWarning(LogEntry e)
		{
			Console.Error.WriteLine("{0} warning {1}: {2}: {3}", e.Subsystem, e.ErrorID, e.File, e.Message);
		}
	}

	#endregion ExecContext

	#region Controller

	/// <summary>
	/// Base of the classes that do a job in an execution context
	/// </summary>
	public class Controller
	{
		private ExecContext mExecContext;

		/// <summary>
		/// Runs in the given context
		/// </summary>
		public Controller(ExecContext context)
		{
			mExecContext = context;
		}

		/// <summary> The context that the controller runs in </summary>
		public ExecContext ExecContext
		{
			get { return mExecContext; }
		}
	}

	#endregion Controller
}
