/*
 * Holds an encoder's id and connection string. Init sets both, taking the connection string either
 * by decryption or from the plain argument, and IsValid requires both to be non-empty.
 */
using System.Diagnostics.CodeAnalysis;

using Ixdalin.Vms.Client.MonitorWallControl.Application;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData
{
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a DTO.")]
    public sealed class EncoderInfo
    {
        #region Properties

        public string Id { get; private set; }
        public string EncoderConnectionString { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// A fresh instance is invalid until Init has set both values to non-empty strings.
        /// </summary>
        internal bool IsValid()
        {
            return !string.IsNullOrEmpty(EncoderConnectionString) && !string.IsNullOrEmpty(Id);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "Ixdalin.Vms.Client.MonitorWallControl.Application.Helper.Decrypt(System.String,System.String)", Justification = "Reviewed. Suppression is OK here.")]
        internal void Init(string id, string encryptionIv, string encoderConnectionStringEncrypted, string encoderConnectionString)
        {
            this.Id = id;

            // When both the IV and the ciphertext are present, the decrypted value is used and the
            // plain argument is never assigned. The plain argument is used only when either of
            // them is null or empty.
            if (!string.IsNullOrEmpty(encoderConnectionStringEncrypted) && !string.IsNullOrEmpty(encryptionIv))
            {
                this.EncoderConnectionString = Helper.Decrypt(encryptionIv, encoderConnectionStringEncrypted);
                if (!string.IsNullOrEmpty(encoderConnectionString))
                {
                    return;
                }
            }
            else
            {
                this.EncoderConnectionString = encoderConnectionString;
            }
        }
        #endregion
    }
}
