/*
 * Static front door for logging: five level methods pass a format string and its arguments,
 * unformatted, to the one ILogger installed by SetLogger, always under the category "CyneTro", and
 * a set of helpers log an error message and then throw a matching exception. SetLogger must run
 * before any of them, because every method, the throwing helpers included, ends in a call on
 * sm_logger.
 */
using System;
using System.IO;

namespace CyneTro.Logging
{
	public sealed class LOG
	{
		/// <summary>
		/// Null until SetLogger runs; a call on it before then throws NullReferenceException
		/// instead of logging.
		/// </summary>
		private static ILogger sm_logger;

		public static void SetLogger(ILogger logger)
		{
			sm_logger = logger;
		}

		public static void DEBUG(string fmt, params object[] args) {
			// Every entry goes to the "CyneTro" category whatever the caller, so categories cannot
			// separate callers here.
			sm_logger.DEBUG("CyneTro", fmt, args);
		}
		public static void INFO(string fmt, params object[] args) {
			sm_logger.INFO("CyneTro", fmt, args);
		}
		public static void WARN(string fmt, params object[] args) {
			sm_logger.WARN("CyneTro", fmt, args);
		}
		public static void ERROR(string fmt, params object[] args) {
			sm_logger.ERROR("CyneTro", fmt, args);
		}
		public static void FATAL(string fmt, params object[] args) {
			sm_logger.FATAL("CyneTro", fmt, args);
		}

		/// <summary>
		/// Never returns normally: the message is logged at error level, then the same text is
		/// thrown as FileNotFoundException.
		/// </summary>
		public static void FileNotFound(string filename) {
			string msg = string.Format("File '{0}' was not found", filename);
			ERROR(msg);
			throw new FileNotFoundException(msg);
		}

		public static void DirectoryNotFound(string dirname) {
			string msg = string.Format("Directory '{0}' was not found", dirname);
			ERROR(msg);
			throw new DirectoryNotFoundException(msg);
		}

		public static void DirectoryNotCreated(string dirname, Exception e) {
			string msg = string.Format("Directory '{0}' could not be created", dirname);
			ERROR(msg);
			throw new Exception(msg, e);
		}

		public static void DirectoryNotWritable(string dirname, Exception e) {
			string msg = string.Format("Directory '{0}' is not writable", dirname);
			ERROR(msg);
			throw new Exception(msg, e);
		}

		/// <summary>
		/// Formats once so the logged and thrown text match, e.g. ("Count was {0}", 3) gives "Count
		/// was 3".
		/// </summary>
		public static void AssertException(string fmt, params object[] args) {
			string msg = string.Format(fmt, args);
			ERROR(msg);
			throw new Exception(msg);
		}

		public static void ArgumentException(string fmt, params object[] args) {
			string msg = string.Format(fmt, args);
			ERROR(msg);
			throw new ArgumentException(msg);
		}

		/// <summary>
		/// Unlike the helpers above, the format and argument go to the logger unformatted, and the
		/// exception gets only the parameter name.
		/// </summary>
		public static void ArgumentNullException(string arg) {
			ERROR("Argument '{0}' was null or zero", arg);
			throw new ArgumentNullException(arg);
		}

		public static void ArgumentOutOfRangeException(string arg) {
			ERROR("Argument '{0}' was out of range", arg);
			throw new ArgumentOutOfRangeException(arg);
		}

		public static void InvalidOperationException(string fmt, params object[] args) {
			string msg = string.Format(fmt, args);
			ERROR(msg);
			throw new InvalidOperationException(msg);
		}

		public static void ObjectDisposed(string instance) {
			ERROR("Object '{0}' has been disposed", instance);
			throw new ObjectDisposedException(instance);
		}


		private LOG() {
			throw new InvalidOperationException("Cannot instantiate this class");
		}
	}
}
