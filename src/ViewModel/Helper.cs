using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.ViewModel
{
	/// <summary>
	/// Static class methods useful during application
	/// </summary>
	internal static class Helper
	{
		/// <summary>
		/// The logger object for 'this' type.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(Helper));

		/// <summary>
		/// Enables the double buffering for the given control to enable
		/// flicker free painting
		/// Source Stackoverflow
		/// </summary>
		/// <param name="control">Control to set</param>
		internal static void SetDoubleBuffered(Control control)
		{
			try
			{
				// in a remote desktop session the control.DoubleBuffered property shall not be received.
				if (SystemInformation.TerminalServerSession)
				{
					return;
				}

				// DoubleBuffered is protected on Control, so it is set through reflection.
				var propertyInfo =
					typeof(Control).GetProperty(
						"DoubleBuffered",
						BindingFlags.NonPublic | BindingFlags.Instance);
				if (propertyInfo != null)
				{
					propertyInfo.SetValue(control, true, null);
				}
			}
			catch (Exception)
			{
				// an exception shall not be logged (can just be ignored completely) - the upper caller does not handle exceptions!
			}
		}

		/// <summary>
		/// Calculates the hash key for a cameo - a simple string 
		/// </summary>
		/// <param name="cameraIpAddress">The Camera</param>
		/// <param name="inputNumber">The MC-ALB input number of that camera (with rcp+ understood)</param>
		/// <returns></returns>
		internal static string CalculateHashKey(string cameraIpAddress, uint inputNumber)
		{
			// Input numbers start at 1. An empty address or input 0 gives an empty key.
			if (string.IsNullOrEmpty(cameraIpAddress) || (inputNumber < 1))
			{
				return string.Empty;
			}

			return string.Format("{0}___{1}", cameraIpAddress, inputNumber);
		}

		/// <summary>
		/// Compares the current time against a given time. The timedOut returns true, if the timeToCompare has
		/// been timed out.
		/// </summary>
		/// <param name="timeToCompare">Time given in the past, given to compare against utc - now</param>
		/// <param name="secondsBeforeTimedOut">Number of seconds: if the utc has taken over that number
		/// of seconds, this time is regarded as timedout.</param>
		/// <returns>True, if there is a positive result having timed out.</returns>
		internal static bool IsTimedOut(DateTime timeToCompare, int secondsBeforeTimedOut)
		{
			var utcNow = DateTime.UtcNow;
			var timeSpan = new TimeSpan(0, 0, secondsBeforeTimedOut);
			// DateTime.MinValue means "never set" and never counts as timed out. The input is
			// compared with UtcNow, so it must be a UTC time.
			return timeToCompare != DateTime.MinValue && (timeToCompare + timeSpan) <= utcNow;
		}

		/// <summary>
		/// Formats a string to be formatted in the way, that the string always has a number before the '.'
		/// (Empty string, if token is null). Give "0" to receive "0.0" and this is valid input for the logical numberto be passed 
		/// to e.g. Cameo addressing.
		/// </summary>
		/// <param name="token">String to parse.</param>
		/// <returns>An empty string, is token is null or having length of zero, otherwise a valid string.</returns>
		internal static string FormatLogicalNumber(string token)
		{
			var ret = string.Empty;
			if (!string.IsNullOrEmpty(token))
			{
				ret = token;
				// Example: "12345" becomes "1.2345". Tokens of four characters or fewer are
				// returned unchanged.
				if (token.Length > 4 && token[token.Length - 5] != '.')
				{
					ret = token.Insert(token.Length - 4, ".");
				}
			}

			return ret;
		}

		/// <summary>
		/// Since SecString gets destroyed automatically because of possibility of Garbage Collection,
		/// one can use an IV-value to decrypt a string, which was encrypted with a valid IV value.
		/// This method is used to decrypt a string by given IV and encrypted string.
		/// </summary>
		/// <param name="encryptionIv">A stored IV for decryption of the given string</param>
		/// <param name="encryptedString">String which was encrypted with an valid IV</param>
		/// <returns>Decrypted string</returns>
		internal static string Decrypt(string encryptionIv, string encryptedString)
		{
			var ret = string.Empty;
			try
			{
				if (!string.IsNullOrEmpty(encryptedString) && !string.IsNullOrEmpty(encryptionIv))
				{
					var encValue = ConvertHexStringToByteArray(encryptedString);
					var iVValue = ConvertHexStringToByteArray(encryptionIv);

					// The IV bytes are passed as additional entropy with CurrentUser scope. Only
					// the same Windows user can decrypt with the same IV. Any failure is logged
					// and gives an empty string.
					var decValue = System.Security.Cryptography.ProtectedData.Unprotect(encValue, iVValue, System.Security.Cryptography.DataProtectionScope.CurrentUser);
					ret = System.Text.Encoding.UTF8.GetString(decValue);
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Decrypt failed: {0}", ex);
				ret = string.Empty;
			}

			return ret;
		}

		/// <summary>
		/// Converts a string containing 2-digit hexadecimal byte values to a byte array.
		/// E.g.: if as input "1A2F" is passed, the result will be:
		/// ret[0] = 0x1A;
		/// ret[1] = 0x2F;
		/// </summary>
		/// <param name="hexString">The hex string to convert</param>
		/// <returns>A byte array</returns>
		private static byte[] ConvertHexStringToByteArray(string hexString)
		{
			// For an odd length the last character is ignored. Any pair that is not hex throws,
			// and Decrypt catches that.
			var len = hexString.Length / 2;
			var ret = new byte[len];

			for (var i = 0; i < len; ++i)
			{
				var byteString = hexString.Substring(2 * i, 2);
				byte curByteValue;
				if (byte.TryParse(byteString, NumberStyles.HexNumber, null, out curByteValue))
				{
					ret[i] = curByteValue;
				}
				else
				{
					var errorMsg = string.Format(
						@"The two characters '{0}' at offset {1} cannot be parsed as hex number",
						byteString,
						2 * i);
					Logger.Error(errorMsg);
					throw new ArgumentException(errorMsg, "hexString");
				}
			}

			return ret;
		}

		/// <summary>
		/// Hook for tracing the drag drop data string; currently does nothing.
		/// </summary>
		internal static void TraceDragDropString(int channelStartIndex, int numberOfVisibleCameos, string dragDropDataString)
		{
		}
	}
}
