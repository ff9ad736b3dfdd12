/*
 * Wraps a message and numeric code in a Win32Exception subclass whose ErrorCode reports a stored
 * value rather than the base one. Static strings supply messages, and GetMessageFromErrorCode
 * picks one for a code or falls back to system text.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security;

namespace CallbackFS
{
[Serializable]
public class ECBFSError: System.ComponentModel.Win32Exception, IDisposable
{
	/// <summary>
	/// Zero is stored as -1, so ErrorCode and DecodeException never return 0 here, though the base
	/// NativeErrorCode still holds 0.
	/// </summary>
	public ECBFSError(string Message, uint ErrorCode): base((int)ErrorCode, Message)
	{
		mErrorCode = (int)ErrorCode;
		if (ErrorCode == 0) mErrorCode = -1;
	}

	internal int mErrorCode = 1359;

	/// <summary>
	/// The field initializer leaves mErrorCode at 1359, matching the base code.
	/// </summary>
	public ECBFSError(string Message) : base(1359, Message)
	{
	}

	private void Free()
	{
	}

	public override int ErrorCode
	{
		get {
			return this.mErrorCode;
		}
	}

	~ECBFSError()
	{
		Dispose(false);
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing) {
			Free();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public override string ToString()
	{
		return Message;
	}

	public int DecodeException()
	{
		return mErrorCode;
	}

	// Default Error messages
	internal static string errInvalidKey = "Not valid license key";
	internal static string errExpired = "Your license key is expired";
	internal static string errProductID = "License key is used with not proper product";
	internal static string errInvalidData = "License key missing some information";
	internal static string errNotInitialized = "Inititalization error. Invoke CallbackFileSystem::Initialize() method first";
	internal static string errStorageNotActive = "Storage is Not Active";
	internal static string errStorageIsActive = "Storage is Active";
	internal static string errInvalidMountingPointIndex = "Invalid Index Value for Mounting Point";
	internal static string errInvalidSectorSize = "Invalid sector size";
	internal static string errUnknown = "Unknown error";

	internal static string GetMessageFromErrorCode(uint ErrorCode)
	{
        // Only these five codes map to the static strings; any other code, for example 5, gets the
        // Win32Exception system message.
        switch (ErrorCode) {
		case 21: return errNotInitialized;
		case 7002: return errInvalidData;
		case 7049: return errProductID;
		case 7055: return errInvalidKey;
		case 7056: return errExpired;
		}

		return new System.ComponentModel.Win32Exception((int)ErrorCode).Message;
	}
}
//class ECBFSError
}
//namespace CallbackFS
