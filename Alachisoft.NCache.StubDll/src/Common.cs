/*
 * Records and updates the trial and activation data for an edition, and asks a licensing web
 * service for an evaluation key. TimeStampData and ModifyActivationStatus each serialize an
 * EvaluationData record into a byte buffer at StubDll.g_DataOffset plus version times the record
 * size, then encode everything past g_DataOffset with NCCryptoCode.EncryptDecryptBytes. A copy of
 * the record, with its MAC fields zeroed, is kept in machine-scoped isolated storage as Base64
 * text. That copy is read back and used when the stub holds no data. ExecuteEvaluationRequest
 * either checks cloud VM metadata and calls the cloud service, or posts a form to the host's
 * evaluation endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.StubDll.Util;
using Newtonsoft.Json;

namespace Alachisoft.NCache.StubDll
{
    class Common
    {
        /// <summary>
        /// Builds or refreshes the record for one edition inside dataPtr and encodes the buffer in
        /// place. It returns false only when existing stub data can't be read. In that case dataPtr
        /// is left untouched.
        /// </summary>
        internal static unsafe bool TimeStampData(byte[] dataPtr, int dwSize, int extensions, int period, int version, NCEvaluation.ActivationStatus activationStatus, bool alreadyExists, bool updateMac, bool isNewVersion)
        {
            NCEvaluation.EvaluationData pEval = new NCEvaluation.EvaluationData();
            pEval.ActivationStatus = -1;
            fixed (byte* bt = dataPtr)
            {
                string isolatedStorageFileName = GetIsolatedStorageFileName(version);
                bool isIsolatedStorageFileExists = ISolationStorageFileExists(isolatedStorageFileName);

                // There are three sources for the record. Existing stub data is used when no MAC
                // update is asked for. The stored copy is used when one exists and this is not a
                // new version. Otherwise a fresh record is stamped.
                if (alreadyExists && updateMac == false)
                {
                    //As data already exists over here
                    bool result = NCEvaluation.ReadEvaluationData(version, ref pEval, StubDll.g_DataOffset, false);
                    if (!result)
                    {
                        return false;
                    }
                }
                else
                {
                    // there isn't any data regardless we will look into the storage to either get the data from the storage
                    if (isIsolatedStorageFileExists && isNewVersion == false)
                    {
                        try
                        {
                            // A missing file, bad Base64 or a failed version-mark check all land
                            // in the catch below. Each of them falls back to a fresh record, so an
                            // unusable stored copy is never fatal.
                            pEval = FetchISolationFileData(isolatedStorageFileName);

                            if (NCEvaluation.IsValidVersionMark(pEval, StubDll.g_DataOffset) == false)
                            {
                                // Thrown only to route an invalid version mark into the same
                                // fallback as a read failure.
                                throw new ArgumentException();
                            }
                            // The stored copy has its MAC fields zeroed, so this machine's address
                            // is written back before the record goes into the stub.
                            NCEvaluation.SaveMacAdressInEvaluationData(ref pEval);
                        }
                        catch (Exception ex)
                        {
                            AddEvaluationData(ref pEval, extensions, period, activationStatus);
                            NCEvaluation.SaveMacAdressInEvaluationData(ref pEval);
                        }
                    }
                    else
                    {
                        AddEvaluationData(ref pEval, extensions, period, activationStatus);
                        NCEvaluation.SaveMacAdressInEvaluationData(ref pEval);
                    }


                }

                // The caller's status replaces the current one only when the current value is in
                // the trial range or the serial range. Any other status stays as it is.
                if (pEval.ActivationStatus >= NCEvaluation.ACT_ON_TRIAL && pEval.ActivationStatus <= NCEvaluation.MAX_ACT_ON_TRIAL)
                {
                    pEval.ActivationStatus = (short)activationStatus;

                }
                else
                {
                    if (pEval.ActivationStatus >= NCEvaluation.ACT_SERIAL && pEval.ActivationStatus <= NCEvaluation.MAX_ACT_SERIAL)
                    {
                        pEval.ActivationStatus = (short)activationStatus;
                    }
                }

                int offset = 0;

                // Each edition has a fixed-size slot. With a 32-byte record and version 1, for
                // example, the slot starts 32 bytes after g_DataOffset.
                offset = sizeof(NCEvaluation.EvaluationData);

                bool doUpdateInStorage;
                // The storage copy is rewritten when there was none, when MACs are being updated,
                // or for a new version. Otherwise the existing copy is kept.
                doUpdateInStorage = (!isIsolatedStorageFileExists || updateMac || isNewVersion);


                // This is serialized before RemoveMacAdress runs, so the stub keeps the MAC fields
                // and only the storage copy loses them.
                byte[] data = NCEvaluation.StructureToByteArray(pEval);

                Buffer.BlockCopy(data, 0, dataPtr, (int)StubDll.g_DataOffset + (version * offset), data.Length);

                if (doUpdateInStorage)
                {
                    RemoveMacAdress(ref pEval);
                    byte[] storageData = NCEvaluation.StructureToByteArray(pEval);
                    CreateISolationStorage(storageData, isolatedStorageFileName);
                }

                // Encodes everything from g_DataOffset to the end of the buffer, not just this
                // edition's slot. This runs after the copy so that the whole region is encoded in
                // one pass.
                NCCryptoCode.EncryptDecryptBytes(dataPtr, dataPtr.Length - (int)StubDll.g_DataOffset, (int)StubDll.g_DataOffset);
            }

            return true;
        }

        /// <summary>
        /// For each stub path that exists on disk, this reads the file, reads the edition's record,
        /// sets the new status, and writes the encoded bytes back. Any exception is wrapped in a
        /// LicensingException. A false return can happen after earlier files have already been
        /// rewritten.
        /// </summary>
        internal static unsafe bool ModifyActivationStatus(int version, NCEvaluation.ActivationStatus activationStatus)
        {
            try
            {
                string[] stubFiles = NCEvaluation.GetStubPath();
                int count = 0;
                for (int i = 0; i < stubFiles.Length; i++)
                {
                    if (File.Exists(stubFiles[i]))
                    {
                        string file = string.Empty;
                        byte[] fileContents = null;

                        file = stubFiles[i];
                        FileStream fs = File.OpenRead(stubFiles[i]);
                        fileContents = new byte[fs.Length];
                        fs.Read(fileContents, 0, (int)fs.Length);
                        fs.Close();

                        // if data saved then save it to file
                        if (fileContents != null)
                        {
                            NCEvaluation.EvaluationData pEval = new NCEvaluation.EvaluationData();

                            // The record comes from NCEvaluation.ReadEvaluationData rather than
                            // from fileContents. Only the slot it writes into comes from this
                            // file's bytes.
                            if (!NCEvaluation.ReadEvaluationData(version, ref pEval, StubDll.g_DataOffset, false))
                                return false;

                            pEval.ActivationStatus = (short)activationStatus;
                            int offset = 0;

                            offset = sizeof(NCEvaluation.EvaluationData);

                            byte[] data = NCEvaluation.StructureToByteArray(pEval);

                        // This uses the same slot layout as TimeStampData, at g_DataOffset plus
                        // version times the record size.
                        Buffer.BlockCopy(data, 0, fileContents, (int)StubDll.g_DataOffset + version * offset, data.Length);

                            // As in TimeStampData, the whole region past g_DataOffset is encoded
                            // before the file is written.
                            NCCryptoCode.EncryptDecryptBytes(fileContents, fileContents.Length - (int)StubDll.g_DataOffset, (int)StubDll.g_DataOffset);


                            // Writes the whole buffer back over the file from its start. The
                            // buffer keeps the length that was read.
                            using (FileStream writer = File.OpenWrite(file))
                            {
                                writer.Write(fileContents, 0, fileContents.Length);
                            }
                        }
                        count++;
                    }
                }
            }
            catch (Exception inner)
            {
                throw new LicensingException("Licensing:Failed to update activation status.", inner);
            }

            return true;
        }

        /// <summary>
        /// Stamps a fresh trial record with today's local date, the product version and the given
        /// extension count and period. The status is set to the fixed value 80. TimeStampData may
        /// then replace that value through its range checks.
        /// </summary>
        internal static void AddEvaluationData(ref NCEvaluation.EvaluationData pSysTime, int extensions, int period, NCEvaluation.ActivationStatus activationStatus)
        {
            DateTime sysTime = DateTime.Now;
            pSysTime.ActivationStatus = 80;
            pSysTime.Year = (short)sysTime.Year;
            pSysTime.Month = (short)sysTime.Month;
            pSysTime.Days = (short)sysTime.Day;
            pSysTime.VersionNumber = (short)RegUtil.ProductVersion;
            pSysTime.ExtensionVal = (short)extensions;
            pSysTime.Period = (short)period;
        }

        ////  Stores data to isolated storage
        internal static void CreateISolationStorage(byte[] data, String isolatedStorageFileName)
        {
            // The data is encoded before Base64 so the stored text is not the raw record.
            // FetchISolationFileData applies the same call after decoding to get the bytes back.
            NCCryptoCode.EncryptDecryptBytes(data, data.Length - (int)StubDll.g_DataOffset, (int)StubDll.g_DataOffset);
            string evaluationData = Convert.ToBase64String(data);
            try
            {
                // Uses a store scoped to machine and assembly, so every user of this assembly on
                // the machine shares the same file.
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null, null);
                if (!isoStore.DirectoryExists(RegUtil.IsolatedStorageDirectoryName))
                    isoStore.CreateDirectory(RegUtil.IsolatedStorageDirectoryName);

                string qualifiedFilename = RegUtil.IsolatedStorageDirectoryName + "/" + isolatedStorageFileName;

                // CreateNew is used for a new file and Create for an existing one, and Create
                // replaces the file's contents. Both branches write the same single line of text.
                if(!ISolationStorageFileExists(isolatedStorageFileName))
                {
                    using (IsolatedStorageFileStream iso = new IsolatedStorageFileStream(qualifiedFilename, FileMode.CreateNew, isoStore))
                    {
                        using (StreamWriter stream = new StreamWriter(iso))
                        {
                            stream.WriteLine(evaluationData);
                        }
                    }
                }
                else
                {
                    using (IsolatedStorageFileStream iso = new IsolatedStorageFileStream(qualifiedFilename, FileMode.Create, isoStore))
                    {
                        using (StreamWriter stream = new StreamWriter(iso))
                        {
                            stream.WriteLine(evaluationData);
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Reverses CreateISolationStorage: it reads the Base64 text, decodes it, and maps the
        /// bytes onto an EvaluationData. It throws if the file is missing or the text is not valid
        /// Base64. TimeStampData relies on catching those errors.
        /// </summary>
        internal static NCEvaluation.EvaluationData FetchISolationFileData(string isolatedStorageFileName)
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null, null);

            string qualifiedFilename = RegUtil.IsolatedStorageDirectoryName + "/" + isolatedStorageFileName;

            using (IsolatedStorageFileStream iso = new IsolatedStorageFileStream(qualifiedFilename, FileMode.Open, isoStore))
            {
                using (StreamReader reader = new StreamReader(iso))
                {
                    string data = reader.ReadToEnd();
                    // The line break that WriteLine added is ignored by the Base64 decoder, which
                    // skips white space.
                    byte[] evaluationData = Convert.FromBase64String(data);
                    NCCryptoCode.EncryptDecryptBytes(evaluationData, evaluationData.Length - (int)StubDll.g_DataOffset, (int)StubDll.g_DataOffset);
                    NCEvaluation.EvaluationData pEval = NCEvaluation.ByteArrayToStructure<NCEvaluation.EvaluationData>(evaluationData);

                    return pEval;
                }
            }
        }

        /// <summary>
        /// Returns false both when the file is absent and when the store itself can't be opened or
        /// queried.
        /// </summary>
        internal static bool ISolationStorageFileExists(String isolatedStorageFileName)
        {
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null, null);

                string qualifiedFilename = RegUtil.IsolatedStorageDirectoryName + "/" + isolatedStorageFileName;

                if (isoStore.FileExists(qualifiedFilename))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }


        //clear macaddress in eval data for storage data
        private static void RemoveMacAdress(ref NCEvaluation.EvaluationData pSysTime)
        {
            // Clears the four MAC fields one at a time, so the stored copy carries no machine
            // identity.
            for (int i = 0; i < 4; i++)
            {
                switch (i)
                {

                    case 0:
                        pSysTime.MacAdress1 = 0;
                        break;

                    case 1:
                        pSysTime.MacAdress2 = 0;
                        break;

                    case 2:
                        pSysTime.MacAdress3 = 0;
                        break;

                    case 3:
                        pSysTime.MacAdress4 = 0;
                        break;

                }
            }
        }

        /// <summary>
        /// Maps the server and client edition ids to their storage file names. Any other id yields
        /// null.
        /// </summary>
        private static string GetIsolatedStorageFileName(int version)
        {
            if (version == RegUtil.ServerEditionId)
                return RegUtil.ServerIsolatedStorageFileName;
            else if (version == RegUtil.ClientEditionId)
                return RegUtil.ClientIsolatedStorageFileName;
            return null;
        }

        /// <summary>
        /// With isCloud set, the VM type is checked and the cloud service is called. Otherwise the
        /// key and the fixed edition are posted as form data. Every failure becomes an Error text
        /// on the response instead of an exception.
        /// </summary>
        public static EvaluationResponse ExecuteEvaluationRequest(string key, string host, string env, bool isCloud = false)
        {
            var evaluationResponse = default(EvaluationResponse);
            const string LICENSE_EDITION = "enterprise";
            var result = new EvaluationResponse();

            if (isCloud)
            {
                var client = new RemoteCloudWebService(host);

                try
                {
                    string cloudType;
                    VirtualMachineInfo vmInfo;

                    // ValidateEnvType fails only for an "aws" or "azure" env whose metadata lookup
                    // returned null. cloudType then names that cloud in the message.
                    if (!ValidateEnvType(env, host, out cloudType, out vmInfo))
                    {
                        evaluationResponse = result;
                        result.Error =
                            "You attempted to enable this license on a " + cloudType +
                            " virtual machine. If you are enabling on a cloud VM (Amazon or Azure), use the NCache Performance Pack or NCache Enterprise APP/BYOL.";
                    }
                    else
                    {
                        // On success the service's reply replaces the local response object.
                        result = client.SendEvaluateCloudMachineRequest(
                            new EvaluateCloudMachineRequest
                            {
                                Key = key,
                                Edition = LICENSE_EDITION,
                                VmInfo = vmInfo,
                            }, host);
                    }
                }
                catch (Exception)
                {
                    result.Error = "License Evaluation Failed. Please try again";
                }
            }
            else
            {
                HttpClient client = default(HttpClient);               
                try
                {
                    client = new HttpClient();
                    var values = new Dictionary<string, string>
                    {
                       { "key", key },
                       { "edition", LICENSE_EDITION }
                    };

                    string url = host + "/LicenseManagementService/EvaluationRequest";
                    var content = new FormUrlEncodedContent(values);
                    // .Result blocks the calling thread until the HTTP call and the body read
                    // finish.
                    var response = client.PostAsync(url, content).Result;
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    // The service reply is expected to be JSON in the EvaluationResponse shape.
                    result = JsonConvert.DeserializeObject<EvaluationResponse>(responseString);
                }
                catch (Exception err)
                {
                    // Any failure marks the response as not updated and echoes the key back, so
                    // the caller still knows which key was tried.
                    result.Updated = false;
                    result.Error = "The link to the NCache online evaluation service could not be used.";
                    result.Key = key;
                }
                finally
                {
                    if (client != null)
                    {
                        client.Dispose();
                    }
                }
            }

            return evaluationResponse = result;                                  
        }

        private static bool ValidateEnvType(string env, string host, out string cloudType, out VirtualMachineInfo virtualMachineInfo)
        {
            // The match is exact and case-sensitive. A null env or any other value passes with no
            // VM info and an empty cloud type.
            if (env != null)
            {
                switch (env)
                {
                    case "aws":
                        cloudType = "Amazon";
                        return IsAWSVM(host, out virtualMachineInfo);
                    case "azure":
                        cloudType = "Azure";
                        return IsAzureVM(host, out virtualMachineInfo);
                }
            }

            virtualMachineInfo = null;
            cloudType = string.Empty;
            return true;
        }
     

        /// <summary>
        /// True exactly when Azure machine info could be fetched from the host. The fetched info is
        /// handed back for the request.
        /// </summary>
        private static bool IsAzureVM(string host, out VirtualMachineInfo vmInfo)
        {
            var isValidVM = false;
            vmInfo = CloudInfoUtil.FetchAzureMachineInfo(host);

            if (vmInfo != null)
                isValidVM = true;
            if(isValidVM) return true;
            else return false;
        }

        /// <summary>
        /// Same check as IsAzureVM, using the AWS metadata lookup.
        /// </summary>
        private static bool IsAWSVM(string host, out VirtualMachineInfo vmInfo)
        {
            var isValidVM = false;
            vmInfo = CloudInfoUtil.FetchAwsMachineInfo(host);

            if (vmInfo != null)
                isValidVM = true;
            if(isValidVM) return true;
            else return false;
        }
    }
}
