using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using log4net;
using System.Security.Cryptography;

namespace Ixdalin.Vms.Client.MonitorWallControl.Application
{
    /// <summary>
    /// Stores various Helper functions.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    internal static class Helper
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        static readonly ILog Logger = LogManager.GetLogger(typeof(Helper));

        /// <summary>
        /// Initialize double buffering of the specified control.
        /// </summary>
        internal static void SetDoubleBuffered(Control control)
        {
            try
            {
                // Do nothing on Terminal Server environment
                if (SystemInformation.TerminalServerSession)
                {
                    return;
                }

                // DoubleBuffered is protected on Control, so it can only be set through
                // reflection; any failure is ignored.
                System.Reflection.PropertyInfo doubleBufferPropertyInfo = typeof(Control).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (doubleBufferPropertyInfo != null)
                {
                    // Set the DoubleBuffered property
                    doubleBufferPropertyInfo.SetValue(control, true, null);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Help function. Compose a string for multiple entries in a hash table.
        /// It consits of: camIpAddr___inputNumber
        /// </summary>
        /// <param name="cameraIpAddress">IP address of the camera, which is assigned to the specified input. String may be empty.</param>
        /// <param name="inputNumber">Input number of the camera, which is assigned to the specified input. Input number must be larger than 0.</param>
        internal static String CalculateHashKey(String cameraIpAddress, UInt32 inputNumber)
        {
            // An empty key signals that no entry can be formed; input numbers start at 1.
            if (String.IsNullOrEmpty(cameraIpAddress) || inputNumber < 1)
            {
                return String.Empty;
            }
            return String.Format("{0}___{1}", cameraIpAddress, inputNumber);
        }

        /// <summary>
        /// Gets the DeviceName or IpAddress from a connection string
        /// </summary>
        internal static String GetDeviceNameOrIpAddressFromConnectionString(String connectionString)
        {
            String deviceNameOrIpAddress, userName, userPassword;
            GetDeviceNameOrIpAddressAndCredentialsFromConnectionString(connectionString, out deviceNameOrIpAddress, out userName, out userPassword);
            return deviceNameOrIpAddress;
        }

        /// <summary>
        /// Gets the DeviceName or IpAddress and credentials from a connection string
        /// </summary>
        internal static void GetDeviceNameOrIpAddressAndCredentialsFromConnectionString(String connectionString,
            out String ipAddress, out String userName, out String password)
        {
            // rtsp://[<username>:<password>]@<MGServerIPAddresss>:<portnumber>/config

            ipAddress = String.Empty;
            userName = String.Empty;
            password = String.Empty;
            // Null or empty input yields three empty strings.
            if (!String.IsNullOrEmpty(connectionString))
            {
                ipAddress = connectionString;
                const String AT = "@";
                const String DBSLASH = "://";
                // The last '@' ends the credentials, so a password may contain '@'.
                Int32 indexAt = ipAddress.LastIndexOf(AT, StringComparison.OrdinalIgnoreCase);
                Int32 indexDbSlash = ipAddress.IndexOf(DBSLASH, StringComparison.OrdinalIgnoreCase);
                if (indexAt > -1)
                {
                    // Found '@'
                    ipAddress = connectionString.Remove(0, indexAt + AT.Length);    // Try to extract the IP address
                    // Without a protocol prefix the credentials start at the beginning.
                    if (indexDbSlash < indexAt)
                    {
                        Int32 indexUserStart = indexDbSlash > -1 ? indexDbSlash + DBSLASH.Length : 0;
                        Int32 len = indexAt - indexUserStart;
                        String userAndPwd = connectionString.Substring(indexUserStart, len);
                        // The first ':' splits user from password, so a password may contain ':'
                        // but a user name may not.
                        Int32 indexSeparator = userAndPwd.IndexOf(":", StringComparison.OrdinalIgnoreCase);
                        if (indexSeparator > -1)
                        {
                            userName = userAndPwd.Remove(indexSeparator);   // Extract the username
                            password = userAndPwd.Remove(0, indexSeparator + ":".Length);   // Extract the password
                        }
                        else
                        {
                            userName = userAndPwd;
                        }
                    }
                }
                else if (indexDbSlash > -1)
                {
                    ipAddress = connectionString.Remove(0, indexDbSlash + DBSLASH.Length);
                }
            }
        }

        /// <summary>
        /// Checks if timedOut.
        /// </summary>
        internal static Boolean IsTimedOut(DateTime timeToCompare, Int32 secondsBeforeTimedOut)
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan span = new TimeSpan(0, 0, secondsBeforeTimedOut);
            // DateTime.MinValue means never set and never times out; timeToCompare must be UTC to
            // match the current time.
            return (timeToCompare != DateTime.MinValue) && ((timeToCompare + span) <= now);
        }

        /// <summary>
        /// Formats the text to a logical camera number - a "." is inserted before the last 4 characters
        /// 127.0.0.1/Device/Cameras/1.2.30005 -> 127.0.0.1/Device/Cameras/1.2.3.0005
        /// </summary>
        internal static String FormatLogicalNumber(String token)
        {
            String newToken = String.Empty;
            if (!String.IsNullOrEmpty(token))
            {
                newToken = token;

                // Tokens of 4 characters or fewer, or with a '.' already before the last four, are
                // returned unchanged.
                if ((token.Length > 4) && (token[token.Length - 5] != '.'))
                {
                    newToken = token.Insert(token.Length - 4, "."); // Insert "." before the last 4 characters
                }
            }

            return newToken;
        }

        /// <summary>
        /// Decrypt the user password
        /// </summary>
        internal static String Decrypt(String encryptionIv, String encryptedString)
        {
            String result = String.Empty;

            try
            {
                // convert encrypted string to byte[] and IV too
                if (!String.IsNullOrEmpty(encryptedString) && !String.IsNullOrEmpty(encryptionIv))
                {
                    Byte[] encryptedBytes = ConvertHexStringToByteArray(encryptedString);
                    Byte[] ivBytes = ConvertHexStringToByteArray(encryptionIv);

                    // The second hex value is passed as DPAPI optional entropy; decryption only
                    // works for the Windows user that protected the data.
                    Byte[] decryptedBytes = ProtectedData.Unprotect(
                        encryptedBytes,
                        ivBytes,
                        DataProtectionScope.CurrentUser);

                    // Convert byte[] to string
                    result = Encoding.UTF8.GetString(decryptedBytes);
                }
            }
            catch (Exception ex)
            {
                // Bad hex, wrong entropy or a different user all end here and return an empty
                // string.
                Logger.ErrorFormat("Decrypt failed: {0}", ex);

                result = String.Empty;
            }

            return result;
        }

        /// <summary>
        /// Convert hex formatted string to byte[]
        /// </summary>
        private static Byte[] ConvertHexStringToByteArray(String hexString)
        {
            // An odd trailing character is ignored; "ABC" gives one byte.
            Int32 numberChars = hexString.Length / 2;
            Byte[] bytes = new Byte[numberChars];
            for (Int32 i = 0; i < numberChars; i++)
            {
                String byteStr = hexString.Substring(2 * i, 2);

                // .NET specific: From byte to string you need to use ToString("x2") FORMAT and convert back using Byte.Parse("AB", NumberStyles.HexNumber);
                Byte result = 0;
                // Anything other than two hex digits throws, which Decrypt catches and logs.
                if (Byte.TryParse(byteStr, System.Globalization.NumberStyles.HexNumber, null, out result))
                {
                    bytes[i] = result;
                }
                else
                {
                    String errString = String.Format("The two characters '{0}' at offset {1} cannot be parsed as hex number", byteStr, 2 * i);
                    Logger.Error(errString);
                    throw new ArgumentException(errString, "hexString");
                }
            }
            return bytes;
        }
    }

}
