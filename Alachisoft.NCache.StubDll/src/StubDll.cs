/*
 * InitializeStub finds the first existing stub file among the paths from NCEvaluation.GetStubPath
 * and reads all of it. If no such file exists, it builds a fresh scrambled buffer instead. It then
 * uses the stored evaluation data to decide whether Common.TimeStampData must restamp the buffer.
 * The buffer is written back to the file it came from, or to the first candidate path whose
 * directory exists, and marked hidden. EvaluateKey sends an evaluation request through
 * Common.ExecuteEvaluationRequest and returns a new key, the server's error text or "NOUPDATE".
 */
using System;
using System.IO;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Licensing.Response;
using static Alachisoft.NCache.Common.Util.NCEvaluation;

namespace Alachisoft.NCache.StubDll
{
    public class StubDll
    {
        /// <summary>
        /// Start offset passed to NCCryptoCode.Scramble when a fresh buffer is built; it is a
        /// mutable static, not a constant.
        /// </summary>
        internal static uint g_DataOffset = 4104;

        /// <summary>
        /// Validate existing license data and/or update the evaluation and activation data for this product
        /// </summary>
        /// <param name="version">should correspond to product version</param>
        /// <param name="updateActivation">TRUE if product activation to be changed, else FALSE</param>
        /// <returns>0 - success, -1 - failure</returns>
        public int InitializeStub(long extensions,
                                  long period,
                                  long version,
                                  bool flagReset,
                                  bool updateActivation = false,
                                  bool updateMac = false)
        {
            // The registry's product version is compared with the stored VersionNumber below; a
            // stored version older than this forces a rebuilt file.
            int productVersion = RegUtil.ProductVersion;
            bool success = true;
            try
            {
                // Size of a freshly built buffer, and the length always passed to TimeStampData,
                // including when the buffer was read from an existing file.
                int szData = 12288;
                string[] files = NCEvaluation.GetStubPath();
                byte[] buffer = null;
                int i = 0;
                bool fileFound = false;

                ActivationStatus activation = ActivationStatus.UnKnown;
                string fileName = string.Empty;
                // Candidates are checked in order and the scan stops at the first file that
                // exists, so only that file is read and later rewritten.
                for (int n = 0; n < files.Length; n++)
                {
                    if (File.Exists(files[n]))
                    {
                        fileFound = true;
                        FileStream fs = File.OpenRead(files[n]);

                        if (buffer == null)
                        {
                            buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, (int)fs.Length);
                        }
                        fs.Close();
                        fileName = files[n];
                        break;
                    }
                }

                if (fileFound == true && buffer == null)
                    return -1;

                bool newfile = false;
                // No stub file exists: a new buffer of szData bytes is scrambled from
                // g_DataOffset, and updateActivation is forced so the stamping step below always
                // runs for it.
                if (buffer == null)
                {
                    buffer = new byte[szData];
                    NCCryptoCode.Scramble(buffer, (int)g_DataOffset, szData);
                    updateActivation = true;
                }
                else
                {
                    EvaluationData evalData = new EvaluationData();

                    bool upgradeCase = false;
                    // A result of 0 means the stored data was read; upgradeCase comes back through
                    // ref and only matters on the failure branch.
                    if (NCEvaluation.ReadEvaluationData((short)version, ref evalData, 0, ref upgradeCase, updateMac) == 0)
                    {
                        if (updateMac)
                        {
                            // A stored MAC address that still validates means no MAC restamp is
                            // needed.
                            if (NCEvaluation.ValidateMacAdress(evalData))
                                updateMac = false;
                        }

                        // Activation counts as Activated only when the reloaded registry holds a
                        // non-empty AuthCode; otherwise it stays UnKnown. flagReset is set so the
                        // early return below is skipped.
                        if (updateActivation)
                        {
                            RegUtil.LoadRegistry();

                            if (!string.IsNullOrEmpty(RegUtil.LicenseProperties.UserInfo.AuthCode))
                            {
                                activation = ActivationStatus.Activated;
                            }
                            flagReset = true;
                        }

                        if (evalData.VersionNumber < productVersion)
                        {
                            newfile = true;
                        }
                        else
                        {
                            // In older cache version, when key is being changed and new key is for an edition that
                            // does not allow to update then ignore and keep the old key
                            if (flagReset == false && updateMac == false)
                            {
                                return 0;
                            }
                        }
                    }
                    else
                    {
                        // Unreadable data is treated like a new file, and an upgrade case also
                        // requests a MAC restamp.
                        newfile = true;
                        if (upgradeCase)
                            updateMac = true;
                    }
                }

                // Stamping runs only for one of these three reasons. When flagReset alone got past
                // the early return, the buffer is written back with its bytes unchanged.
                if (updateActivation == true || newfile == true || updateMac == true)
                {
                    // The longs are cast to int. The existing-file flag is true only when a file
                    // was found and is not being rebuilt.
                    success = Common.TimeStampData(buffer, szData,
                                              (int)extensions,
                                              (int)period,
                                              (int)version,
                                              activation, (fileFound && !newfile),
                                              updateMac,
                                              newfile);
                }

                // fileName is set only when a file was found. OpenWrite does not truncate, but the
                // buffer is the file's own length, so all of its content is replaced.
                if (!string.IsNullOrEmpty(fileName))
                {
                    using (FileStream fsWrite = File.OpenWrite(fileName))
                    {
                        fsWrite.Write(buffer, 0, buffer.Length);
                    }
                    // Setting Hidden this way replaces any other attributes the file had.
                    File.SetAttributes(fileName, FileAttributes.Hidden);
                }
                else
                {
                    // With no existing file, the buffer goes to the first candidate whose
                    // directory exists; no directories are created.
                    for (i = 0; i < files.Length; i++)
                    {
                        if (Directory.Exists(Path.GetDirectoryName(files[i])))
                        {
                            using (FileStream fsWrite = File.OpenWrite(files[i]))
                            {
                                fsWrite.Write(buffer, 0, buffer.Length);
                            }
                            File.SetAttributes(files[i], FileAttributes.Hidden);
                            break;
                        }
                    }

                    // i reaches files.Length only when no directory existed, which gives -1. Here
                    // the result depends on the write alone, replacing the value from
                    // TimeStampData.
                    success = (i != files.Length) ? true : false;
                }
            }
            catch (Exception)
            {
                // Any failure, including while reading, becomes this exception, and the original
                // exception is dropped.
                throw new LicensingException($"Unexpected error while writing license.");
            }

            return success == true ? 0 : -1;
        }

        /// <summary>
        /// Generate evaluation license.
        /// </summary>
        public string EvaluateKey(string key, string isCloudMachine, string env, string host= "https://licensing.example")
        {
            try
            {
                // env is replaced by the normalized install type before it is sent.
                env = InstallTypeUtil.GetInstallType(env);
                bool cloudMachine = false;
                // Only the exact lowercase string "true" enables cloud mode; a null argument
                // throws here and ends in "NOUPDATE".
                if (isCloudMachine.Equals("true"))
                {
                    cloudMachine = true;
                }

                EvaluationResponse evaluationResponse = Common.ExecuteEvaluationRequest(key, host, env, cloudMachine);
                // Callers must tell a key, an error message and the "NOUPDATE" marker apart by
                // value alone, because all three come back as plain strings.
                if (evaluationResponse != null &&
                    evaluationResponse.Updated)
                {
                    // EVAL update available
                    return evaluationResponse.Key;
                }
                else if (evaluationResponse != null && !String.IsNullOrEmpty(evaluationResponse.Error))
                {
                    return evaluationResponse.Error;
                }
            }
            catch (Exception)
            {
            }


            // Reached when the response is null, has neither update nor error, or any exception
            // was swallowed above.
            return "NOUPDATE";
        }
    }
}
