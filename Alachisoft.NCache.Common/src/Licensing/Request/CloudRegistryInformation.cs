/*
 * Stores a machine's cloud activation settings as an encoded JSON string and reads them back.
 * EncryptCloudInfo serializes the public properties to JSON and encodes them with NCCryptoCode,
 * and DecryptCloudInformation reverses this. The update methods decode the current value from
 * RegUtil.CloudRegistryInfo, change it, and write the encoded result to two places: the license
 * user info CloudId and RegUtil.CloudRegistryInfo. A separate compact binary form is available
 * through ICompactSerializable.
 */
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.Request;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using Newtonsoft.Json;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Common.Licensing.Request
{
    public class CloudRegistryInformation : ICompactSerializable
    {
        public string MachineUID { get; set; }
        public string ActivationTTL { get; set; }
        public string ActivationID { get; set; }
        public bool HeartbeatEnabled { get; set; }
        public LicenseKind LicenseKind { get; set; }
        public string HourlyHeartbeatThreshold { get; set; }
        public string HeartbeatInterval { get; set; }
        /// <summary>
        /// The fields must be read in exactly the order Serialize writes them. A non-string object
        /// read here becomes null through the "as" cast.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            MachineUID = reader.ReadObject() as string;
            ActivationTTL = reader.ReadObject() as string;
            ActivationID = reader.ReadObject() as string;
            HeartbeatEnabled = reader.ReadBoolean();
            // LicenseKind travels as its underlying Int32, so any number is cast without a range
            // check.
            LicenseKind = (LicenseKind)reader.ReadInt32();
            HourlyHeartbeatThreshold = reader.ReadObject() as string;
            HeartbeatInterval = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(MachineUID);
            writer.WriteObject(ActivationTTL);
            writer.WriteObject(ActivationID);
            writer.Write(HeartbeatEnabled);
            writer.Write((int)LicenseKind);
            writer.WriteObject(HourlyHeartbeatThreshold);
            writer.WriteObject(HeartbeatInterval);
        }

        /// <summary>
        /// Decoding and JSON parsing run in one step. Any failure, such as a null, damaged or
        /// non-JSON input, is replaced by a LicensingException with a fixed message, and the
        /// original exception is dropped.
        /// </summary>
        public static CloudRegistryInformation DecryptCloudInformation(string cloudId)
        {
            try
            {
                return JsonConvert.DeserializeObject<CloudRegistryInformation>(NCCryptoCode.Decode(cloudId).ToString());
            }
            catch (Exception)
            {
                throw new LicensingException("Cloud machine has been either deactivated during heartbeat processing or NCache cloud activation has been corrupted. In-case of corrupt cloud activation, please re-activate the machine.");
            }
        }

        /// <summary>
        /// Serializes every public property with its default name and encodes the JSON;
        /// DecryptCloudInformation reads this form back.
        /// </summary>
        public string EncryptCloudInfo()
        {
            return NCCryptoCode.Encode(JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Read-modify-write: only HeartbeatInterval changes, and the other stored fields are kept.
        /// If the stored value cannot be decoded, the LicensingException from
        /// DecryptCloudInformation propagates and nothing is written.
        /// </summary>
        public static void UpdateHeartbeatInterval(string heartbeatInterval)
        {
            CloudRegistryInformation cloudActivationInformation = CloudRegistryInformation.DecryptCloudInformation(RegUtil.CloudRegistryInfo);
            cloudActivationInformation.HeartbeatInterval = heartbeatInterval;
            CloudRegistryInformation.ForceUpdateCloudRegistryInformation(cloudActivationInformation);
        }

        /// <summary>
        /// Writes without comparing the license kind. Both stored copies receive the same encoded
        /// text, produced by two separate encode calls.
        /// </summary>
        public static void ForceUpdateCloudRegistryInformation(CloudRegistryInformation info)
        {
            RegUtil.LicenseProperties.UserInfo.CloudId = info.EncryptCloudInfo();
            RegUtil.CloudRegistryInfo = info.EncryptCloudInfo();
        }

        public static bool UpdateCloudRegistryInformation(CloudRegistryInformation info)
        {
            bool isUpdated = false;
            try
            {
                CloudRegistryInformation cloudActivationInformation = CloudRegistryInformation.DecryptCloudInformation(RegUtil.CloudRegistryInfo);
                // A mismatched license kind leaves both stored copies unchanged and returns false.
                if (info.LicenseKind == cloudActivationInformation.LicenseKind)
                {
                    RegUtil.LicenseProperties.UserInfo.CloudId = info.EncryptCloudInfo();
                    RegUtil.CloudRegistryInfo = info.EncryptCloudInfo();
                    isUpdated = true;
                }
            }
            catch (Exception)
            {
                // This catch also covers failures while writing the two stored values, not only
                // decode errors.
                throw new LicensingException("Cloud machine has been either deactivated during heartbeat processing or NCache cloud activation has been corrupted. In-case of corrupt cloud activation, please re-activate the machine.");
            }

            return isUpdated;
        }
    }
}
