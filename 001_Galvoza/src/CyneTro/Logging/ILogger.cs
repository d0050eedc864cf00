using System;

namespace CyneTro.Logging
{
	/// <summary>
	/// A logger that writes formatted entries under a category; LOG forwards to the one it is
	/// given.
	/// </summary>
	public interface ILogger
	{
		void DEBUG(string category, string format, params object[] args);
		void DEBUG(string category, Exception ex, string format, params object[] args);

		void INFO(string category, string format, params object[] args);
		void INFO(string category, Exception ex, string format, params object[] args);

		void WARN(string category, string format, params object[] args);
		void WARN(string category, Exception ex, string format, params object[] args);

		void ERROR(string category, string format, params object[] args);
		void ERROR(string category, Exception ex, string format, params object[] args);

		void FATAL(string category, string format, params object[] args);
		void FATAL(string category, Exception ex, string format, params object[] args);
	}
}
