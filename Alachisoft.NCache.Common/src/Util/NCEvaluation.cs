using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.RegistryUtil;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// The evaluation stub: a file under the install folder whose data area (from DataOffset on)
    /// holds one EvaluationData record per edition id, at DataOffset + id * record size. The data
    /// area goes through <see cref="NCCryptoCode.EncryptDecryptBytes"/> on every read and write.
    /// </summary>
    public static class NCEvaluation
    {
        /// <summary>Where the data area of the stub starts.</summary>
        public const uint DataOffset = 4104;

        /// <summary>Status ranges of an evaluation record: on trial (a new record starts at ACT_ON_TRIAL) and serial.</summary>
        public const short ACT_ON_TRIAL = 80;
        public const short MAX_ACT_ON_TRIAL = 83;
        public const short ACT_SERIAL = 90;
        public const short MAX_ACT_SERIAL = 99;

        public enum ActivationStatus : short
        {
            UnKnown = 80,
            Activated = 81,
            Deactivated = 82
        }

        /// <summary>One edition's evaluation record: status, start date, product version, extensions, period and bound MACs.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EvaluationData
        {
            public short ActivationStatus;
            public short Year;
            public short Month;
            public short Days;
            public short VersionNumber;
            public short ExtensionVal;
            public short Extensions;
            public short Period;
            public long MacAdress1;
            public long MacAdress2;
            public long MacAdress3;
            public long MacAdress4;
            public long LastHeartbeatTicks;
        }

        /// <summary>Places the stub may be, in the order they are tried: the install folder's config, then its bin folder.</summary>
        public static string[] GetStubPath()
        {
            return new[]
            {
                Path.Combine(AppUtil.InstallDir, "config", "evaluation.stub"),
                Path.Combine(AppUtil.InstallDir, "bin", "evaluation.stub")
            };
        }

        /// <summary>Reads the record of the edition; false when there is no stub, no valid record, or (unless ignored) no matching MAC.</summary>
        public static bool ReadEvaluationData(int version, ref EvaluationData data, uint dataOffset, bool ignoreMac)
        {
            byte[] stub = null;
            foreach (string path in GetStubPath())
            {
                if (File.Exists(path))
                {
                    stub = File.ReadAllBytes(path);
                    break;
                }
            }
            if (stub == null || stub.Length <= dataOffset)
                return false;

            NCCryptoCode.EncryptDecryptBytes(stub, stub.Length - (int)dataOffset, (int)dataOffset);

            int size = Marshal.SizeOf(typeof(EvaluationData));
            int offset = (int)dataOffset + version * size;
            if (version < 0 || offset + size > stub.Length)
                return false;

            byte[] record = new byte[size];
            Buffer.BlockCopy(stub, offset, record, 0, size);
            data = ByteArrayToStructure<EvaluationData>(record);

            if (!IsValidVersionMark(data, dataOffset))
                return false;
            return ignoreMac || ValidateMacAdress(data);
        }

        /// <summary>As above, for the given working mode; 0 when read, -1 otherwise.</summary>
        public static int ReadEvaluationData(int version, ref EvaluationData data, short workingMode, bool ignoreMac)
        {
            return ReadEvaluationData(version, ref data, DataOffset, ignoreMac) ? 0 : -1;
        }

        /// <summary>
        /// As above; when the record cannot be taken, upgradeCase tells whether it was left by an older
        /// product version. With updateMac the bound MACs are not checked (they are about to be rewritten).
        /// </summary>
        public static int ReadEvaluationData(short version, ref EvaluationData data, int workingMode, ref bool upgradeCase, bool updateMac)
        {
            bool read = ReadEvaluationData(version, ref data, DataOffset, updateMac);
            upgradeCase = !read && data.VersionNumber > 0 && data.VersionNumber < RegUtil.ProductVersion;
            return read ? 0 : -1;
        }

        /// <summary>A record is valid when it carries a product version no newer than the installed one and a real start date.</summary>
        public static bool IsValidVersionMark(EvaluationData data, uint dataOffset)
        {
            if (data.VersionNumber <= 0 || data.VersionNumber > RegUtil.ProductVersion)
                return false;
            try
            {
                new DateTime(data.Year, data.Month, data.Days);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>Binds the record to this machine's MAC addresses.</summary>
        public static void SaveMacAdressInEvaluationData(ref EvaluationData data)
        {
            data.MacAdress1 = MacToNumber(MachineInfo.MacAddresses[0]);
            data.MacAdress2 = MacToNumber(MachineInfo.MacAddresses[1]);
            data.MacAdress3 = MacToNumber(MachineInfo.MacAddresses[2]);
            data.MacAdress4 = MacToNumber(MachineInfo.MacAddresses[3]);
        }

        /// <summary>True when one of the MACs the record is bound to is one of this machine's.</summary>
        public static bool ValidateMacAdress(EvaluationData data)
        {
            long[] stored = { data.MacAdress1, data.MacAdress2, data.MacAdress3, data.MacAdress4 };
            foreach (string mac in MachineInfo.MacAddresses)
            {
                long current = MacToNumber(mac);
                if (current != 0 && Array.IndexOf(stored, current) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>How many evaluation extension keys were used, from the stored extension record (0 when none).</summary>
        public static int GetExtensionsUsed()
        {
            string extCode = RegUtil.LicenseProperties.UserInfo.ExtCode;
            if (string.IsNullOrEmpty(extCode))
                return 0;
            return int.Parse(NCCryptoCode.Decode(extCode).ToString().Split('|')[0], CultureInfo.InvariantCulture);
        }

        public static byte[] StructureToByteArray<T>(T structure) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        public static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        private static long MacToNumber(string mac)
        {
            string hex = (mac ?? string.Empty).Replace("-", "").Replace(":", "");
            long number;
            return long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }
}
