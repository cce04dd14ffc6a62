/*
 * Exception hierarchy that pairs a message with an integer error code. Each subclass fixes the
 * code to an XnlError value, and Xnl.Connect wraps other failures in XnlConnectionException so
 * callers can catch one type.
 */
using System;

namespace Mototrbo.Xnl.Exceptions
{
	public class XnlException : Exception
	{
		int _errorCode;
		public XnlException(string message, int errorCode) : base(message) {
			_errorCode = errorCode;
		}
		public XnlException(string message, int errorCode, Exception innerException)
			: base(message, innerException) {
			_errorCode = errorCode;
		}

		/// <summary>
		/// ErrorCode is settable, so a caught exception's code can be changed after construction.
		/// </summary>
		public int ErrorCode { get { return _errorCode; } set { _errorCode = value; } }
	}

	public class XnlRadioAlreadyConnectedException : XnlException
	{
		/// <summary>
		/// The parameterless constructors pass a null message to Exception.
		/// </summary>
		public XnlRadioAlreadyConnectedException() : base(null, (int)XnlError.AlreadyConnected) {}
		public XnlRadioAlreadyConnectedException(string message) : base(message, (int)XnlError.AlreadyConnected) {}
	}

	public class XnlConnectionException : XnlException
	{
		public XnlConnectionException() : base(null, (int)XnlError.ConnectionFailure) {}
		public XnlConnectionException(string message) : base(message, (int)XnlError.ConnectionFailure) {}
		public XnlConnectionException(string message, Exception innerException)
			: base(message, (int)XnlError.ConnectionFailure, innerException) {}
	}
}
