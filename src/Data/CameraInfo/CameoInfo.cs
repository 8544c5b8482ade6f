/*
 * Holds one camera's identity and encoder connection data: the connection string with the host and
 * credentials parsed from it, the video input and live stream numbers, and the display name, id
 * and logical number. Init fills it from text values and falls back to the cleared state if any
 * conversion fails. SetConnectionString keeps the parsed host and credentials in step with the
 * stored string. HashKey is derived on every read from host and input number, so two instances
 * with the same pair share a key.
 */
using System;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal class CameoInfo
    {
        #region Private Members

        private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoInfo));
        private string logicalNumber;

        internal string EncoderConnectionString { get; private set; }

        internal string EncoderNameOrIpAddress { get; private set; }

        /// <summary>
        /// The IV and encrypted connection string columns of the camera file, tab-separated, when
        /// the connection string was decrypted from them.
        /// </summary>
        internal string EncryptedConnectionString { get; set; }

        internal string CameraName { get; set; }

        private string UserName { get; set; }

        private string Password { get; set; }

        internal string Id { get; set; }

        internal uint InputNumber { get; set; }

        internal uint StreamNumber { get; private set; }

        internal string LogicalNumber
        {
            get
            {
                return logicalNumber;
            }

            set
            {
                // Every assignment goes through Helper.FormatLogicalNumber, including the ones in
                // InitVariables and CopyFrom, so the stored value is the formatted form and not
                // the raw argument.
                logicalNumber = Helper.FormatLogicalNumber(value);
            }
        }

        internal string HashKey
        {
            get
            {
                // Computed on each read, so it follows any change to the host or input number at
                // once.
                return Helper.CalculateHashKey(EncoderNameOrIpAddress, InputNumber);
            }
        }
        #endregion Private Members

        /// <summary>
        /// Ctor
        /// </summary>
        internal CameoInfo()
        {
            InitVariables();
        }

        /// <summary>
        /// Init information from settings file
        /// </summary>
        internal void Init(string cameraName,
                           string logicalNumberArg,
                           string id,
                           string encoderConnectionString,
                           string encoderVideoInputNumber,
                           string encoderLiveStreamNumber)
        {
            // Clear runs first so a reused instance keeps no earlier values; it is virtual, so a
            // derived Clear runs here too.
            Clear();

            try
            {
                CameraName = cameraName;
                LogicalNumber = logicalNumberArg;
                Id = id;
                // Convert turns a null string into 0, which the checks below raise to 1, as they
                // do for "0". Non-numeric, negative or too-large text throws, and the catch then
                // clears everything again so no half-filled state is kept.
                InputNumber = Convert.ToUInt32(encoderVideoInputNumber);
                StreamNumber = Convert.ToUInt32(encoderLiveStreamNumber);

                if (InputNumber < 1)
                {
                    InputNumber = 1;
                }

                if (StreamNumber < 1)
                {
                    StreamNumber = 1;
                }

                SetConnectionString(encoderConnectionString);
            }
            catch (Exception e)
            {
                Logger.InfoFormat("Failure while reading Drag&Drop data: {0}", e);
                Clear();
            }
        }

        /// <summary>
        /// Shared by the constructor and Clear; the cleared state has empty strings and input and
        /// stream number 1, not 0.
        /// </summary>
        private void InitVariables()
        {
            EncoderConnectionString = string.Empty;
            EncoderNameOrIpAddress = string.Empty;
            EncryptedConnectionString = string.Empty;
            UserName = string.Empty;
            Password = string.Empty;
            CameraName = string.Empty;
            Id = string.Empty;
            LogicalNumber = string.Empty;
            InputNumber = 1;
            StreamNumber = 1;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        internal virtual void Clear()
        {
            InitVariables();
        }

        /// <summary>
        /// Do we have no values?
        /// </summary>
        /// <returns>Cameo info is all empty</returns>
        internal virtual bool IsClear()
        {
            // Only the strings count here; InputNumber, StreamNumber and EncryptedConnectionString
            // are ignored, so a cleared instance with input 1 still reports clear.
            return string.IsNullOrEmpty(EncoderConnectionString)
                && string.IsNullOrEmpty(EncoderNameOrIpAddress)
                && string.IsNullOrEmpty(UserName)
                && string.IsNullOrEmpty(Password)
                && string.IsNullOrEmpty(CameraName)
                && string.IsNullOrEmpty(Id)
                && string.IsNullOrEmpty(LogicalNumber);
        }

        internal void CopyFrom(CameoInfo cameo)
        {
            // A null source leaves this instance unchanged; the private credentials are copied
            // too, which is possible because the method runs inside the class.
            if (cameo != null)
            {
                EncoderConnectionString = cameo.EncoderConnectionString;
                EncoderNameOrIpAddress = cameo.EncoderNameOrIpAddress;
                EncryptedConnectionString = cameo.EncryptedConnectionString;
                UserName = cameo.UserName;
                Password = cameo.Password;
                CameraName = cameo.CameraName;
                Id = cameo.Id;
                LogicalNumber = cameo.LogicalNumber;
                InputNumber = cameo.InputNumber;
                StreamNumber = cameo.StreamNumber;
            }
        }

        internal bool IsEqual(CameoInfo cameo)
        {
            // Compares the same fields CopyFrom copies except EncryptedConnectionString, so two
            // instances that differ only there count as equal.
            return
             (cameo != null)
             &&
             (EncoderConnectionString == cameo.EncoderConnectionString)
             && (EncoderNameOrIpAddress == cameo.EncoderNameOrIpAddress)
             && (UserName == cameo.UserName)
             && (Password == cameo.Password)
             && (CameraName == cameo.CameraName)
             && (Id == cameo.Id)
             && (LogicalNumber == cameo.LogicalNumber)
             && (InputNumber == cameo.InputNumber)
             && (StreamNumber == cameo.StreamNumber);
        }

        internal void SetConnectionString(string connectionString)
        {
            // A null argument leaves the string and the parsed host and credentials untouched;
            // EncryptedConnectionString is never changed here.
            if (connectionString != null)
            {
                EncoderConnectionString = connectionString;
                Helper.GetDeviceNameOrIpAddressAndCredentialsFromConnectionString(connectionString, out string ipOrHostname, out string user, out string password);
                EncoderNameOrIpAddress = ipOrHostname;
                UserName = user;
                Password = password;
            }
        }

        internal string GetIpAddressAndInputNumberAsString(bool showResourceTag)
        {
            // For example, host "cam-a" with input 3 and no resource tag gives "cam-a / 3"; an
            // empty host gives an empty string whatever the input.
            string result = string.Empty;
            if (!string.IsNullOrEmpty(EncoderNameOrIpAddress))
            {
                if (showResourceTag)
                {
                    result = string.Format(Resources.TooltipIpAddress, EncoderNameOrIpAddress);
                }
                else
                {
                    result = EncoderNameOrIpAddress;
                }

                // Input 0 is left off, so only the host part is returned.
                if (InputNumber > 0)
                {
                    result += string.Format(" / {0}", InputNumber);
                }
            }

            return result;
        }

        public override string ToString()
        {
            return CameraName;
        }

        internal virtual string GetInfoString()
        {
            return string.Format("DisplayName:'{0}' IP Address:'{1}' LogicalNumber:{2} InputNumber:{3} StreamNumber:{4}", CameraName, EncoderNameOrIpAddress, LogicalNumber, InputNumber, StreamNumber);
        }
    }
}
