/*
 * Named logger that puts its own name in front of each category and passes every call, exception
 * included, to the matching LogController level method. LogController.GetLogger caches one
 * instance per name, and as a MarshalByRefObject it is reached by reference across application
 * domains.
 */
using System;

namespace CyneTro.Logging
{
	internal sealed class Logger : MarshalByRefObject, ILogger
	{
		private const string LOG_SEP = ".";

		private string m_name;


		public Logger(string name) {
			m_name = name;
		}

		/// <summary>
		/// A null or empty sub-category gives the bare name; otherwise, e.g., name "Net" and "Tcp"
		/// give "Net.Tcp".
		/// </summary>
		private string GetCat(string subCat) {
			if(subCat == null || subCat == string.Empty) {
				return m_name;
			}
			return m_name + LOG_SEP + subCat;
		}

		/// <summary>
		/// LogController names its log4net logger after the type four stack frames up; called
		/// through LOG that frame is LOG's caller (GetCallerName, LogController, this method, LOG),
		/// so an extra call level here would shift it.
		/// </summary>
		public void DEBUG(string category, string format, params object[] args) {
			LogController.DEBUG(GetCat(category), format, args);
		}
		public void DEBUG(string category, Exception ex, string format, params object[] args) {
			LogController.DEBUG(GetCat(category), ex, format, args);
		}

		public void INFO(string category, string format, params object[] args) {
			LogController.INFO(GetCat(category), format, args);
		}
		public void INFO(string category, Exception ex, string format, params object[] args) {
			LogController.INFO(GetCat(category), ex, format, args);
		}

		public void WARN(string category, string format, params object[] args) {
			LogController.WARN(GetCat(category), format, args);
		}
		public void WARN(string category, Exception ex, string format, params object[] args) {
			LogController.WARN(GetCat(category), ex, format, args);
		}

		public void ERROR(string category, string format, params object[] args) {
			LogController.ERROR(GetCat(category), format, args);
		}
		public void ERROR(string category, Exception ex, string format, params object[] args) {
			LogController.ERROR(GetCat(category), ex, format, args);
		}

		public void FATAL(string category, string format, params object[] args) {
			LogController.FATAL(GetCat(category), format, args);
		}
		public void FATAL(string category, Exception ex, string format, params object[] args) {
			LogController.FATAL(GetCat(category), ex, format, args);
		}
	}
}
