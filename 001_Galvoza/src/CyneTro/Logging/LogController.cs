using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Config;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using log4net.Layout;


namespace CyneTro.Logging
{
	/// <summary>
	/// Owns log4net setup; the static constructor runs once, before the first use of any member,
	/// and reads logging.config beside the entry assembly.
	/// </summary>
	internal sealed class LogController
	{
		public const string LOGGING_CONFIG_FILE_NAME = "logging.config";

		private const string CAT_LOGGING = "Logging";
		private const string CAT_SEP = ".";

		private static Hashtable sm_loggers = Hashtable.Synchronized(new Hashtable());
		private static string sm_applicationLogName;

		private static object sm_lock = new object();
		private static bool sm_inited = false;


		static LogController() {
			// The lock and sm_inited guard against a second setup; a repository that is already
			// configured is kept as it is.
			lock(sm_lock) {
				// if logging has already been configured at this point, we will
				// assume that the configuration is suitable for our needs and
				// just start up using whatever configuration we found
				if(sm_inited || LogManager.GetRepository().Configured) {
					INFO(CAT_LOGGING, "Logging has already been configured");
					return;
				}

				//-----------------------------------------------------------------
				// set up global/context properties
				//-----------------------------------------------------------------

				// the LogName property is generally used to refer to this process
				// when creating/writing entries to the event log
				try {
					if(string.IsNullOrEmpty(ApplicationLogName)) {
						// GetEntryAssembly can return null when hosted through COM or remoting,
						// and the catch then falls back to ApplicationLogName even if that is
						// null.
						GlobalContext.Properties["LogName"] = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
					}
					else {
						GlobalContext.Properties["LogName"] = ApplicationLogName;
					}
				}
				catch {
					GlobalContext.Properties["LogName"] = ApplicationLogName;
				}


				//-----------------------------------------------------------------
				// configure logging using an external file
				//-----------------------------------------------------------------

				// Our preference is to load logging.config from the root folder
				// of the executing assembly.  In the case of a service this may
				// be in the windows\system32 folder and not in the actual service
				// root folder (that was dynamically constructed at runtime).  If
				// we are unable to find the config file in the running directory
				// we will assume that it has been deliberately removed/renamed
				// for some reason so we will just continue without logging.

				// note: this attempt to ascertain the current runtime directory
				//		 is the only foolproof method I can come up with for when
				//		 this library may be being called via COM or remoting.  If
				//		 it doesn't work then we wont have logging and that is the
				//		 last we will hear of it!

				Assembly asm = Assembly.GetEntryAssembly();
				// Fallback order is entry, then calling, then executing assembly; asm.Location
				// gives the folder for the config file.
				if(asm == null) asm = Assembly.GetCallingAssembly();
				if(asm == null) asm = Assembly.GetExecutingAssembly();

				string loggingConfigPath = asm.Location;
				loggingConfigPath = Path.GetDirectoryName(loggingConfigPath);
				loggingConfigPath = Path.Combine(loggingConfigPath, LOGGING_CONFIG_FILE_NAME);

				if(!File.Exists(loggingConfigPath)) {
					string codeBase = asm.CodeBase;
					if(codeBase.StartsWith("file:///")) {
						codeBase = codeBase.Substring(8);
						loggingConfigPath = Path.GetDirectoryName(codeBase);
						loggingConfigPath = Path.Combine(loggingConfigPath, LOGGING_CONFIG_FILE_NAME);
					}
				}

				if(!File.Exists(loggingConfigPath)) {
					string location = asm.Location;
					if(location.StartsWith("file:///")) {
						location = location.Substring(8);
						loggingConfigPath = Path.GetDirectoryName(location);
						loggingConfigPath = Path.Combine(loggingConfigPath, LOGGING_CONFIG_FILE_NAME);
					}
				}

				// configure and watch using the AND version of the method which
				// includes monitoring the config file for changes.  Otherwise we
				// would need to restart any running process to reconfigure it

				XmlConfigurator.ConfigureAndWatch(new FileInfo(loggingConfigPath));

				INFO(CAT_LOGGING, "Logging configured from '{0}'", loggingConfigPath);

				// add a dummy log entry that indicates we are starting up afresh
				sm_inited = true;
				INFO(CAT_LOGGING, "Logging started");
				INFO(CAT_LOGGING, "**************************************************");
			}
		}


		public static object GetILog(string name) {
			return LogManager.GetLogger(name);
		}


		//-------------------------
		// logging entry
		//-------------------------

		internal static void DEBUG(string category, string format, params object[] args) {
			// The logger is named after the caller's type, not after the category argument, which
			// is never used here.
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsDebugEnabled) {
				// A null args array logs the format text as it is, so braces in it need no
				// escaping.
				if(args == null) {
					log.Debug(format);
				} else {
					log.Debug(string.Format(format, args));
				}
			}
		}

		internal static void DEBUG(string category, Exception ex, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsDebugEnabled) {
				if(args == null) {
					log.Debug(format, ex);
				} else {
					log.Debug(string.Format(format, args), ex);
				}
			}
		}

		internal static void INFO(string category, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsInfoEnabled) {
				if(args == null) {
					log.Info(format);
				} else {
					log.Info(string.Format(format, args));
				}
			}
		}

		internal static void INFO(string category, Exception ex, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsInfoEnabled) {
				if(args == null) {
					log.Info(format, ex);
				} else {
					log.Info(string.Format(format, args), ex);
				}
			}
		}

		internal static void WARN(string category, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsWarnEnabled) {
				if(args == null) {
					log.Warn(format);
				} else {
					log.Warn(string.Format(format, args));
				}
			}
		}

		internal static void WARN(string category, Exception ex, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsWarnEnabled) {
				if(args == null) {
					log.Warn(format, ex);
				} else {
					log.Warn(string.Format(format, args), ex);
				}
			}
		}

		internal static void ERROR(string category, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsErrorEnabled) {
				if(args == null) {
					log.Error(format);
				} else {
					log.Error(string.Format(format, args));
				}
			}
		}

		internal static void ERROR(string category, Exception ex, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsErrorEnabled) {
				if(args == null) {
					log.Error(format, ex);
				} else {
					log.Error(string.Format(format, args), ex);
				}
			}
		}

		internal static void FATAL(string category, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsFatalEnabled) {
				if(args == null) {
					log.Fatal(format);
				} else {
					log.Fatal(string.Format(format, args));
				}
			}
		}

		internal static void FATAL(string category, Exception ex, string format, params object[] args) {
			ILog log = LogManager.GetLogger(GetCallerName());
			if(log.IsFatalEnabled) {
				if(args == null) {
					log.Fatal(format, ex);
				} else {
					log.Fatal(string.Format(format, args), ex);
				}
			}
		}

		/// <summary>
		/// NoInlining keeps this frame on the stack, so skipping 4 frames reaches the same caller
		/// each time.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetCallerName() {
			try {
				// Frame 4 counts this method, the level method, Logger or LOG, and the code that
				// called them; adding a wrapper layer shifts the name.
				StackFrame frame = new StackFrame(4);
				MethodBase method = frame.GetMethod();
				return method.DeclaringType.Name;
			} catch {
				// Any failure reading the stack falls back to this fixed logger name rather than
				// throwing out of a log call.
				return "LogController";
			}
		}


		//***********************************************************************


		public static string ApplicationLogName
		{
			get { return sm_applicationLogName; }
			set { sm_applicationLogName = value; }
		}


		//-----------------------------------------------------------------
		// Return a reference to a Logger class that you can use for the
		// actual structured logging of entries if you want to get around
		// using the LOG static class interface.  This has no advantage over
		// the LOG interface except that you can set it up to use your own
		// logging categories.
		//-----------------------------------------------------------------


		public static ILogger GetLogger(string name) {
			// Returns the same Logger for a repeated name; the check and insert share one lock so
			// two callers never create two loggers.
			lock(sm_loggers.SyncRoot) {
				if(!sm_loggers.Contains(name)) {
					INFO(CAT_LOGGING, "Log '{0}' starting", name);
					sm_loggers[name] = new Logger(name);
				}
				return sm_loggers[name] as ILogger;
			}
		}


		public static void SetMDC(string name, string value) {
			log4net.MDC.Set(name, value);
		}

		public static void RemoveMDC(string name) {
			log4net.MDC.Remove(name);
		}

		public static void ClearMDC() {
			log4net.MDC.Clear();
		}

		public static string GetMDC(string name) {
			return log4net.MDC.Get(name);
		}


		// instantiation not supported - static class
		private LogController() {
			throw new InvalidOperationException("Cannot instantiate this class");
		}
	}
}
