/*
 * Decides how the product is licensed on this machine and keeps the answer in static state and
 * user-facing messages. Install codes and activation codes are read through native helpers and
 * classified into an InstallType. That type picks the working mode used both to read the
 * activation code and to validate it. Validation, as done by OnPremiseLicenseValidator, parses the
 * code into ActivationInfo and copies its flags into LicenseManager's static fields. LicenseMode
 * turns validation results and exceptions into a LicenseType, falls back to the evaluation data
 * checked by EvalLicense, and its parameterless overload caches the answer for a configured
 * interval.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;

using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Runtime.Exceptions;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Licensing
{
    public partial class LicenseManager
    {
        /// <summary>
        /// All licensing state here is static, so one validation result is shared by every caller
        /// in the process. _LicenseVoilated is set from each activation parsed in Validate and,
        /// together with the violation extension date, decides whether a LicenseVoilationException
        /// is thrown.
        /// </summary>
        private static bool _express = false, _isService = false, _LicenseVoilated = false;
        private static decimal _memory = 0;
        private static int _numberOfCores = 0;
        /// <summary>
        /// Edition codes compared with the second field of the parsed install code in
        /// GetVerionType; the professional, client professional and ELAD codes are not in that
        /// switch and map to VersionType.None there.
        /// </summary>
        const string SO_ENT_SERVER = "ENT"; //Server Only Enterprise
        const string FREE_ENT_CLIENT = "CNT";//Client Only Enterprise
        const string FREE_PROF_ClIENT = "PCNT";//Client Only Professional
        const string SO_PROF_SERVER = "PROF"; //Server Only Professional
        const string OLD_ENT_SERVER = "ENTO";
        const string OLD_ENT_CLIENT = "CNTO";
        const string DEVELOPER_EDITION = "DEV"; //Developer
        const string PROFESSIONAL_DEVELOPER_EDITION = "PDEV"; //Professional Developer
        const string ELAD_SERVER = "ELAD"; //Server Only ELAD
        const string ELAD_CLIENT = "CELAD";//Client Only ELAD
        private static string _versionType, _environmentName = "";
        /// <summary>
        /// Raw violation date from the activation code; the VoilationExtensionDate getter adds the
        /// 15-day extension on read, so this field keeps the unextended value.
        /// </summary>
        private static DateTime _voilationExtensionDate = new DateTime();
        private static bool isInproc = false;
        /// <summary>
        /// Time-of-day ticks of the last evaluation made by LicenseMode(), not a full timestamp.
        /// </summary>
        private static long _lastInterval;
        /// <summary>
        /// Starts at default(LicenseType), which is Expired, so the first call to LicenseMode()
        /// always runs a full evaluation.
        /// </summary>
        private static LicenseType _lastLicenseMode;
        private static string _activationMessage = "NCache is activated on this machine";
        /// <summary>
        /// Recomputed from the install code whenever NCacheVersionType is read, and overwritten
        /// with STD_EVAL or SERVER_ONLY by the evaluation and server-only paths.
        /// </summary>
        private static VersionType _ncVersionType = VersionType.None;
        private static BuildType _ncBuildType = BuildType.NONE;
        private static bool InformedCloudDeactivatedMachine = false;

        /// <summary>
        /// When set, Validate skips the check that the licensed version is not newer than the
        /// installed server.
        /// </summary>
        internal static bool IsInProc
        {
            get { return isInproc; }
            set { isInproc = value; }
        }
        public static BuildType NCacheBuildType
        {
            get { return _ncBuildType; }
        }
        /// <summary>
        /// Holds the lowercase name of a VersionType, such as std_eval, server_only or express; the
        /// static constructor sets it, and so do the evaluation and server-only paths.
        /// </summary>
        public static string NCVersionType
        {
            get
            {
                return _versionType;
            }
            set
            {
                _versionType = value;
            }
        }
        /// <summary>
        /// EvnironmentName e.g. uat, dev, live
        /// </summary>
        public static string EnvironmentName
        {
            get { return _environmentName; }
            set { _environmentName = value; }
        }
        public static int ClientCpus { get; set; }
        /// <summary>
        /// Gets a value indicating if express version is being used.
        /// </summary>
        public static bool Express
        {
            get { return _express; }
        }

        private static bool _isServerOnlyLicense;
        /// <summary>
        /// Indicates whether using server only license or not.
        /// </summary>
        public static bool IsServerOnly
        {
            get
            {
                return _isServerOnlyLicense;
            }
            set
            {
                _isServerOnlyLicense = value;
            }
        }

        private static bool _isTrialLicense;
        /// <summary> 
        /// Indicates whether server or client is using trial license 
        /// </summary>
        public static bool IsTrialOnly
        {
            get { return _isTrialLicense; }
            set { _isTrialLicense = value; }
        }

        private static bool _inEvaluation;
        /// <summary>
        /// Set by LicenseMode when the evaluation fallback succeeds; GetExpirationInfo records
        /// evaluation on its returned object instead of here.
        /// </summary>
        public static bool InEvaluation
        {
            get { return _inEvaluation; }
            set { _inEvaluation = value; }
        }

        public static long LastInterval
        {
            get { return _lastInterval; }
            set { _lastInterval = value; }
        }

        public static LicenseType LastLicenseMode
        {
            get { return _lastLicenseMode; }
            set { _lastLicenseMode = value; }
        }

        #region [ Check License Activaed Or Not ]

        /// <summary>
        /// Re-reads and parses the activation code through the native helper on every access;
        /// nothing is cached.
        /// </summary>
        public LicenseManager.ActivationInfo ActivationData
        {
            get { return GetActivationInfo(); }
        }

        /// <summary>
        /// When set, Validate also requires LicenseMonitor verification for term licenses.
        /// </summary>
        public static bool IsService
        {
            get { return _isService; }
            set { _isService = value; }
        }
        public static bool LicenseVoilated
        {
            get { return _LicenseVoilated; }
            set { _LicenseVoilated = value; }
        }

        /// <summary>
        /// Example: a machine activated with 4 cores and 16 GB that now reports 8 cores and 32 GB
        /// gets a message naming both configurations. When Memory is -1, both memory phrases are
        /// left out. The current core count comes from MachineInfo, using the vCPU flag that
        /// ActivationInfo.VcpuBasedLicensing writes.
        /// </summary>
        public static string VoilationMessage
        {
            get
            {
                string message = "";
                message = "Reactivation is required. This machine is activated with the configuration of " + NumberOfCores.ToString() + " core ";
                if (Memory != decimal.MinusOne)
                {
                    message += "and " + Memory.ToString() + " GB memory ";
                }
                message += "while the current configuraiton of this machine is " + MachineInfo.GetTotalAvailableCores(MachineInfo.VCPUBasedLicensing) + " cores ";
                if (Memory != decimal.MinusOne)
                {
                    message += "and " + MachineInfo.Memory + " GB memory.";
                }
                // Compares local time with the extended date. While that date is still ahead the
                // message warns; once it is reached or passed, the message says the product
                // stopped.
                if (DateTime.Now < VoilationExtensionDate)
                {
                    message += " NCache will stop working on this machine on " + VoilationExtensionDate.ToString("MMMM dd, yyyy") + " if not reactivated.";
                }
                else
                {
                    message += " NCache stopped working on this machine on " + VoilationExtensionDate.ToString("MMMM dd, yyyy");
                }

                return message;
            }
        }

        public static bool FromClientCache { get; internal set; }

        /// <summary>
        /// Returns DateTime.MinValue when no violation date was stored, or when the activation code
        /// cannot be read or parsed. Otherwise hourly licenses use the stored date as is, and all
        /// others get 15 days added, so a stored day D yields D plus 15.
        /// </summary>
        public static DateTime VoilationExtensionDate
        {
            get
            {
                ActivationInfo ainfo;
                try
                {
                    // The activation code is parsed here only to learn IsLicensePeriodHourly; any
                    // failure falls to the catch below.
                    ainfo = GetActivationInfo();   
                    return _voilationExtensionDate == default ? DateTime.MinValue : ainfo.IsLicensePeriodHourly ? _voilationExtensionDate : (_voilationExtensionDate.AddDays(15));
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
            set
            {
                _voilationExtensionDate = value;
            }
        }

        public static bool ExpiredFromEvaluation
        {
            get;
            set;
        }

        public static decimal Memory
        {
            get { return _memory; }
            set { _memory = value; }
        }
        public static int NumberOfCores
        {
            get { return _numberOfCores; }
            set { _numberOfCores = value; }
        }
        #endregion

        public delegate void LicenseExpitaionDeligate();
        static LicenseExpitaionDeligate _onLicenseExpire;
        /// <summary>
        /// Assigning to this property adds the handler to the multicast delegate instead of
        /// replacing it, so each set adds another subscriber and none can be removed through it.
        /// </summary>
        public static LicenseExpitaionDeligate OnLicenseExpiration
        {
            get { return _onLicenseExpire; }
            set { _onLicenseExpire += value; }
        }

        /// <summary>
        /// Gets whether the product is already expired or not.
        /// </summary>
        public static string ExpirationMessage
        {
            get { return GetExpirationMessage(); }
        }

        /// <summary>
        /// Picks a message from the perpetual and server-only flags. Perpatual licenses get the
        /// fixed activation text, with a server-licensing suffix when server-only. Term licenses
        /// get a date-based message from GetLicenseExpiryInfo. Any exception yields the plain
        /// expired text.
        /// </summary>
        private static string GetExpirationMessage()
        {
            try
            {
                ExpirationInfo ainfo = GetExpirationInfo();

                if (ainfo.IsPerpatual && ainfo.IsServerOnly)
                {
                    return _activationMessage + " with Server Activated Licensing.";
                }
                else if (!ainfo.IsPerpatual && ainfo.IsServerOnly)
                {
                    return GetLicenseExpiryInfo(ainfo);
                }
                else if (ainfo.IsPerpatual && !ainfo.IsServerOnly)
                {
                    return _activationMessage;
                }
                else
                {
                    return GetLicenseExpiryInfo(ainfo);
                }
            }
            catch (Exception)
            {
                return "NCache license is expired.";
            }
        }

        /// <summary>
        /// Builds the message for term licenses. On or before the expiration day, compared as UTC
        /// dates, it reports activation; after that it checks the grace window. Example: an
        /// expiration ten days ago with a 15-day grace period gives Days = 10, which is within
        /// grace, so the message names expiration plus 15 days as the end. At 16 days it reports
        /// expired.
        /// </summary>
        private static string GetLicenseExpiryInfo(ExpirationInfo expirationInfo)
        {
            if (expirationInfo.IsServerOnly)
            {
                if (DateTime.UtcNow.Date <= expirationInfo.ExpirationDate.Date)
                {
                    return "NCache is activated on this machine with Server Activated Licensing. Activation will expire on " + expirationInfo.ExpirationDate.ToString("MMMM dd, yyyy") + ".";
                }
            }
            else
            {
                if (DateTime.UtcNow.Date <= expirationInfo.ExpirationDate.Date)
                {
                    return "NCache is activated on this machine. Activation will expire on " + expirationInfo.ExpirationDate.ToString("MMMM dd, yyyy") + ".";
                }
            }

            // Subtracts the full expiration DateTime, not its date part. A time of day on the
            // expiration value can therefore make Days one lower than the number of calendar days.
            TimeSpan ts = DateTime.UtcNow.Date - expirationInfo.ExpirationDate;
            // GracePeriod may include the extra 15 days enabled by the EGP registry value; see
            // ActivationInfo.GracePeriod.
            if (ts.Days <= expirationInfo.GracePeriod)
            {
                return
                    "NCache license has expired on this machine. Grace period of " + expirationInfo.GracePeriod.ToString() + " days will expire on " +
                    expirationInfo.ExpirationDate.AddDays(expirationInfo.GracePeriod).ToString("MMMM dd, yyyy") + ".";
            }
            else
                return "NCache license is expired.";
        }

        /// <summary>
        /// Copies the expiry-related flags from the parsed activation code. If reading or parsing
        /// fails, it checks the evaluation data instead; on success it marks the result
        /// InEvaluation and sets the version type to std_eval. If evaluation also fails, the error
        /// is swallowed and the object comes back without those fields filled.
        /// </summary>
        public static ExpirationInfo GetExpirationInfo()
        {
            ExpirationInfo expInfo = new ExpirationInfo();
            try
            {
                ActivationInfo info = GetActivationInfo();

                expInfo.IsPerpatual = info.IsPerpatual;
                expInfo.ExpirationDate = info.ExpirationDate;
                expInfo.GracePeriod = info.GracePeriod;
                expInfo.IsServerOnly = info.IsServerOnly;
                expInfo.IsTrial = info.IsTrial;
                expInfo.IsCloudActivated = info.IsCloudActivated;
            }
            catch (Exception)
            {
                try
                {
                    // GetInstallType gets a null logger, so its failures are not logged here.
                    EvalLicense.IsValid(GetInstallType(null), null);
                    expInfo.InEvaluation = true;
                    _ncVersionType = VersionType.STD_EVAL;
                    NCVersionType = _ncVersionType.ToString().ToLower();
                }
                catch (Exception) { }
            }
            return expInfo;
        }

        /// <summary>
        /// Chooses the working mode from the install type: ENT_SERVER reads the SERVER-mode code,
        /// PROF_SERVER the CLIENT-mode code, and every other type, INVALID included, the AUTOMATIC
        /// one. OnPremiseLicenseValidator.Validate uses the same mapping, so the two must change
        /// together. GetInstallType also refreshes EditionId as a side effect.
        /// </summary>
        public static string GetAuthCode()
        {
            InstallType instType = GetInstallType(null);
            // Gives the native reader a buffer with a capacity of 512 characters to fill.
            StringBuilder authCode = new StringBuilder(512);

            switch (instType)
            {
                case InstallType.ENT_SERVER:
                    ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.SERVER);
                    break;
                case InstallType.PROF_SERVER:
                    ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.CLIENT);
                    break;
                default:
                    ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.AUTOMATIC);
                    break;
            }
            return authCode.ToString();
        }

        public static ActivationInfo GetActivationInfo()
        {
            return ActivationInfo.Parse(GetAuthCode());
        }

        /// <summary>
        /// Maps the edition field of the install code to ENT, DEV or None. An empty install code
        /// leaves the current value unchanged, and so does any exception, which is ignored.
        /// </summary>
        internal static void GetVerionType()
        {
            try
            {
                StringBuilder installCode = InstallCodeReader.ReadInstallCode((short)WorkingMode.AUTOMATIC);
                if (!String.IsNullOrEmpty(installCode.ToString()))
                {
                    // Index 1 is taken from EditionInfo.ParseInstallCode's result; a result with
                    // fewer than two entries throws IndexOutOfRangeException, which the catch
                    // ignores.
                    string edition = EditionInfo.ParseInstallCode(installCode.ToString())[1];
                    switch (edition)
                    {
                        case SO_ENT_SERVER:
                        case FREE_ENT_CLIENT:
                        case OLD_ENT_CLIENT:
                        case OLD_ENT_SERVER: { _ncVersionType = VersionType.ENT; break; }
                        case DEVELOPER_EDITION:
                        case PROFESSIONAL_DEVELOPER_EDITION: { _ncVersionType = VersionType.DEV; break; }
                        default: { _ncVersionType = VersionType.None; break; }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Each read re-runs GetVerionType, so a STD_EVAL or SERVER_ONLY value set elsewhere is
        /// replaced whenever a non-empty install code is present.
        /// </summary>
        public static VersionType NCacheVersionType
        {
            get
            {
                GetVerionType();
                return _ncVersionType;
            }
        }

        /// <summary>
        /// Runs once, before the first use of any LicenseManager member, and sets NCVersionType. A
        /// first install-code field containing NC-EXP gives express; anything else gives the
        /// lowercase NCacheVersionType. A missing native library is tolerated only on non-server
        /// installations, where NCVersionType stays null. Any other exception escapes and surfaces
        /// as a TypeInitializationException.
        /// </summary>
        static LicenseManager()
        {
            try
            {
                string edition = InstallCodeReader.ReadInstallCode((short)WorkingMode.AUTOMATIC).ToString().Split(':')[0].ToUpper();
                if (edition.ToUpper().IndexOf("NC-EXP") >= 0)
                    NCVersionType = VersionType.EXPRESS.ToString().ToLower();
                else
                    NCVersionType = NCacheVersionType.ToString().ToLower();
            }
            catch(DllNotFoundException)
            {
                if (InstallationTypeProvider.Provider.IsServerInstallation)
                    throw;
            }
        }

        private const string CLIENT_GUID = "1474D702-7432-4E3C-A2AE-83486A1ED079";
        private const string ENTERPRISE_GUID = "9249E2CE-9323-4AF7-8437-138FA7B09026";
        private const string PROF_CLIENT_GUID = "F44A0D3B-5FCD-4C66-BE3F-85553EDE2B43";
        private const string PROFESSIONAL_GUID = "03862F75-0906-4A67-BA05-01A644BBF8B9";
        private static string _editionId;

        /// <summary>
        /// Returns the Evaluation Date of this License
        /// </summary>
        public static DateTime EvaluationDt
        {
            // Start of the evaluation as last read by EvalLicense.IsValid; it stays the default
            // DateTime until a read succeeds.
            get { return LicenseManager.EvalLicense.EvaluationDt; }
        }

        public static string EditionId
        {
            get { return _editionId; }
        }

        /// <summary>
        /// Returns the evalaution period of this License
        /// </summary>
        public static int EvaluationPeriod
        {
            get { return LicenseManager.EvalLicense.EvaluationPeriod; }
        }

        public static long LastHeartbeatRecieved
        {
            get { return LicenseManager.EvalLicense.LastHeartbeatRecieved; }
        }

        /// <summary>
        /// Last day of the evaluation window: the start date plus the period in days, the same
        /// bound that EvalLicense.IsValid checks against.
        /// </summary>
        public static DateTime EvaluationExpiry
        {
            get { return EvaluationDt.AddDays(EvaluationPeriod); }
        }

        public static LicenseInfo LicenseInfo
        {
            get { return Licensing.LicenseInfo.GetLicenseInfo(); }
        }

        /// <summary>
        /// Classifies the install from the install codes in three steps. First, the AUTOMATIC
        /// code's first field gives ENT_SERVER when it contains NWC-ENT, or PROF_SERVER when it
        /// contains NCP-. Failing that, a non-empty SERVER-mode code gives ENT_CLIENT when it
        /// contains NWC-ENT. Failing that, a non-empty CLIENT-mode code gives PROF_CLIENT when it
        /// contains NCP-. Every other outcome, and any exception, returns INVALID; the exception
        /// message is logged at debug level when a logger is passed.
        /// </summary>
        internal static InstallType GetInstallType(Common.Logger.ILogger NCacheLog)
        {
            string edition;
            InstallType instType = InstallType.INVALID;
            try
            {
                string installCode;
                string installCode2;

                installCode = InstallCodeReader.ReadInstallCode((short)WorkingMode.AUTOMATIC).ToString();
                edition = installCode.Split(':')[0].ToUpper();
                // EditionId is updated from the AUTOMATIC code on each call before classification,
                // even when the result later turns out INVALID.
                _editionId = edition;
                if (edition.IndexOf("NWC-ENT") >= 0)
                { 
                    instType = InstallType.ENT_SERVER; 
                }
                else if (edition.IndexOf("NCP-") >= 0)
                {
                    instType = InstallType.PROF_SERVER;
                }
                else
                {
                    installCode2 = InstallCodeReader.ReadInstallCode((short)WorkingMode.SERVER).ToString();

                    if (installCode2 != string.Empty)
                    {
                        edition = installCode2.Split(':')[0].ToUpper();
                        if (edition.IndexOf("NWC-ENT") >= 0)
                            instType = InstallType.ENT_CLIENT;
                        else
                            instType = InstallType.INVALID;
                    }
                    else
                    {
                        installCode = InstallCodeReader.ReadInstallCode((short)WorkingMode.CLIENT).ToString();
                        if (installCode != string.Empty)
                        {
                            edition = installCode.Split(':')[0].ToUpper();
                            if (edition.IndexOf("NCP-") >= 0)
                                instType = InstallType.PROF_CLIENT;
                            else
                                instType = InstallType.INVALID;
                        }
                        else
                        {
                            instType = InstallType.INVALID;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (NCacheLog != null)
                {
                    NCacheLog.Debug("LicenseManager.GetInstallType", e.Message);
                }
                return InstallType.INVALID;
            }

            return instType;
        }
        /// <summary>
        /// Cached variant of LicenseMode. An Expired answer is re-evaluated on every call; any
        /// other answer is kept until LicenseInterval has passed since LastInterval. The interval
        /// is read as minutes when EnableLicenseInterval is on and as hours otherwise. Example:
        /// with the last check at 10:00, LicenseInterval 2 and EnableLicenseInterval off, the
        /// cached mode is returned until 12:00 time of day, and then LicenseMode(null) runs again.
        /// </summary>
        public static LicenseType LicenseMode()
        {
            switch (_lastLicenseMode)
            {
                case LicenseType.Expired:
                    _lastLicenseMode = LicenseMode(null);
                    LastInterval = DateTime.Now.TimeOfDay.Ticks;
                    break;

                default:
                    TimeSpan intervalTime;
                    if (Common.Util.ServiceConfiguration.EnableLicenseInterval)
                        intervalTime = new TimeSpan(0, Common.Util.ServiceConfiguration.LicenseInterval, 0);
                    else
                        intervalTime = new TimeSpan(Common.Util.ServiceConfiguration.LicenseInterval, 0, 0);

                    // LastInterval holds time-of-day ticks, so this compares times within a day
                    // rather than full timestamps.
                    TimeSpan t1 = new TimeSpan(LastInterval).Add(intervalTime);
                    if (t1 < DateTime.Now.TimeOfDay)
                    {
                        _lastLicenseMode = LicenseMode(null);
                        LastInterval = DateTime.Now.TimeOfDay.Ticks;
                    }
                    break;
            }
            return _lastLicenseMode;
        }


        /// <summary>
        /// Runs the full license evaluation. It classifies the install, validates through
        /// LicenseProvider.Current, and maps the license scheme to ActivePerNode (default scheme)
        /// or ActivePerProcessor. The catch blocks below turn failures into states: a missing
        /// native library becomes UnRegistered, a violation becomes LicenseVoilated, and other
        /// licensing errors fall back to the evaluation check. Unexpected exceptions also try
        /// evaluation and are rethrown if it fails.
        /// </summary>
        public static LicenseType LicenseMode(Alachisoft.NCache.Common.Logger.ILogger NCacheLog, bool ignoreMac =false)
        {
            InstallType instType;
            LicenseType nLType;

            // Runs before the Express check, so EditionId is refreshed even on that early return.
            instType = GetInstallType(NCacheLog);

            if (Express)
                return LicenseType.ActivePerProcessor;

            try
            {
                #region [ Verify Product in Liscense Mode ]
                // The current provider's type must be defined in this assembly; otherwise the
                // LicensingException goes to the evaluation fallback below.
                if (LicenseProvider.Current.GetType().Assembly != Assembly.GetExecutingAssembly())
                    throw new LicensingException("Invalid License provider.");

                switch (instType)
                {
                    case InstallType.INVALID:
                    case InstallType.ENT_SERVER:
                    case InstallType.PROF_SERVER:
                        // Developer installations return ActivePerNode without calling Validate.
                        if (Common.InstallationTypeProvider.Provider.IsDeveloperInstallation)
                            return LicenseType.ActivePerNode;

                        LicenseProvider.Current.Validate(instType, ignoreMac);
                        if (LicenseProvider.Current.LicScheme == default(LicScheme))
                            return LicenseType.ActivePerNode;
                        else
                            return LicenseType.ActivePerProcessor;

                    case InstallType.ENT_CLIENT:
                    case InstallType.PROF_CLIENT:
                        // Client installs first validate as INVALID, which in the on-premise
                        // validator reads the AUTOMATIC-mode evaluation and activation data. Any
                        // failure retries with the matching server type, ENT_CLIENT as ENT_SERVER
                        // and PROF_CLIENT as PROF_SERVER, and exceptions from that retry go to the
                        // outer handlers.
                        try
                        {
                            LicenseProvider.Current.Validate(InstallType.INVALID, ignoreMac);
                            if (LicenseProvider.Current.LicScheme == default(LicScheme))
                                return LicenseType.ActivePerNode;
                            else
                                return LicenseType.ActivePerProcessor;
                        }
                        catch (Exception)
                        {
                            if (instType == InstallType.ENT_CLIENT)
                                LicenseProvider.Current.Validate(InstallType.ENT_SERVER, ignoreMac);
                            else
                                LicenseProvider.Current.Validate(InstallType.PROF_SERVER, ignoreMac);

                            if (LicenseProvider.Current.LicScheme == default(LicScheme))
                                return LicenseType.ActivePerNode;
                            else
                                return LicenseType.ActivePerProcessor;
                        }

                    default:
                        return LicenseType.Expired;
                }
                #endregion
            }
            catch (DllNotFoundException)
            {
                RaiseInvalidInstallEvent();
                nLType = LicenseType.UnRegistered;
            }
            catch (LicenseVoilationException)
            {
                nLType = LicenseType.LicenseVoilated;
            }
            catch (LicensingException ex)
            {
                // 15022 is the error VerifyIsServerOfGreaterVersion raises when the licensed
                // version is newer than the installed one. It is rethrown here, so callers see it
                // instead of the evaluation fallback.
                if (ex.ErrorCode == 15022)
                {
                    throw ex;
                }

                if (NCacheLog != null)
                {
                    NCacheLog.Debug("LicenseManager.LicenseMode", ex.Message);
                }
                // Evaluation fallback: success sets InEvaluation and the std_eval version type. On
                // failure, a message containing the register-this-machine text maps to
                // UnRegistered, and any other failure to Expired.
                try
                {
                    EvalLicense.IsValid(instType, NCacheLog);
                    _inEvaluation = true;
                    _ncVersionType = VersionType.STD_EVAL;
                    NCVersionType = _ncVersionType.ToString().ToLower();
                    return LicenseType.InEvaluation;
                }
                catch (Exception ee)
                {
                    if (NCacheLog != null)
                    {
                        NCacheLog.Debug("LicenseManager.LicenseMode", ex.Message);
                    }
                    if (ee.Message.Contains("Please register this machine"))
                    {
                        return LicenseType.UnRegistered;
                    }
                }
                return LicenseType.Expired;
            }
            catch (Exception e)
            {
                // Writes an event-log error, unless the build type is CNTO, before trying
                // evaluation.
                RaiseProductExpiryEvent("Trying to run in evaluation mode due to following error while verifying license key: " + e.Message);
                if (NCacheLog != null)
                {
                    NCacheLog.Debug("LicenseManager.LicenseMode", e.Message);
                }

                try
                {
                    EvalLicense.IsValid(instType, NCacheLog);//validation for eval Term, eval Period
                    _inEvaluation = true;
                    _ncVersionType = VersionType.STD_EVAL;
                    NCVersionType = _ncVersionType.ToString().ToLower();
                    return LicenseType.InEvaluation;
                }
                catch (Exception)
                {
                    if (NCacheLog != null)
                    {
                        NCacheLog.Debug("LicenseManager.LicenseMode", e.Message);
                    }
                }
                // When evaluation also fails, the original exception is rethrown rather than a
                // state being returned.
                throw e;
            }
            // Reached only from the DllNotFoundException and LicenseVoilationException handlers;
            // every other path returns or throws inside the try.
            return nLType;
        }

        internal static void RaiseProductExpiryEvent(string message)
        {
            if(_ncBuildType != BuildType.CNTO)
                AppUtil.LogEvent(message, EventLogEntryType.Error);
        }
        internal static void RaiseInvalidInstallEvent()
        {
            AppUtil.LogEvent("NCache does not seem to be properly installed. Please re-install the product.", EventLogEntryType.Error);
        }
        internal static void RaiseClusterNotAvailableEvent()
        {
            AppUtil.LogEvent("NCache clustering is not available in a developer license.", EventLogEntryType.Warning);
        }

        /// <summary>
        /// Get encrypted license data according to opcode
        /// </summary>
        /// <param name="opCode">Opcode name</param>
        /// <returns></returns>
        public static byte[] GetLCData(int opCode)
        {
            // Returns data for the requested opcode, or null for any opcode not handled. Opcode 1
            // returns the raw bytes of ncstub.bin in the system directory. Every other handled
            // opcode formats a value from LicenseInfo as UTF-8 text and passes it through
            // EncryptDecryptBytes in place before returning it. LicenseInfo is fetched up front,
            // even for opcode 1 and for unknown opcodes.
            byte[] retData = null;
            ByteRef temp = new ByteRef();

            LicenseInfo lcInfo = Licensing.LicenseInfo.GetLicenseInfo();

            switch (opCode)
            {

                case 1:
                    retData = ReadFromStub(Environment.SystemDirectory + "\\ncstub.bin");
                    break;
                // Reports PhysicalCores, the same value as GET_MACHINE_PCORES.
                case (int)NCHardwareInfo.GET_MACHINE_CORES:
                    {
                        int cores = lcInfo.PhysicalCores;
                        string strData = cores.ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_MACHINE_MACS:
                    {
                        StringBuilder str = new StringBuilder();
                        // Joins the MAC addresses with ';' and skips empty ones, so Mac1 "A", an
                        // empty Mac2 and Mac3 "C" give "A;C". Every entry after the first gets a
                        // separator before it, so an empty Mac1 with a non-empty Mac2 gives a
                        // leading ';'.
                        if (!string.IsNullOrEmpty(lcInfo.Mac1)) { str.Append(lcInfo.Mac1); }
                        if (!string.IsNullOrEmpty(lcInfo.Mac2)) { str.Append(";"); str.Append(lcInfo.Mac2); }
                        if (!string.IsNullOrEmpty(lcInfo.Mac3)) { str.Append(";"); str.Append(lcInfo.Mac3); }
                        if (!string.IsNullOrEmpty(lcInfo.Mac4)) { str.Append(";"); str.Append(lcInfo.Mac4); }

                        retData = Encoding.UTF8.GetBytes(str.ToString());
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_MACHINE_PCORES:
                    {
                        int cores = lcInfo.PhysicalCores;
                        string strData = cores.ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_MACHINE_LCORES:
                    {
                        int cores = lcInfo.LogicalCores;
                        string strData = cores.ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_ALLLOWED_LICENSES:
                    {
                        int cores = lcInfo.Licenses;
                        string strData = cores.ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_ACTIVATE_EDTIONID:
                    {
                        // EditionId holds whatever GetInstallType last read from the AUTOMATIC
                        // install code.
                        string strData = _editionId.ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
                case (int)NCHardwareInfo.GET_ACTIVATION_MODE:
                    {
                        // Runs a full, uncached evaluation and sends the enum's numeric value as
                        // text, so ActivePerProcessor becomes "3".
                        string strData = ((int)LicenseManager.LicenseMode(null)).ToString();
                        retData = Encoding.UTF8.GetBytes(strData);
                        EncryptDecryptBytes(retData, retData.Length, 0);
                    }
                    break;
            }
            return retData;
        }

        /// <summary>
        /// XORs nCount bytes of pBytes in place, starting at nOffset, with a keystream that depends
        /// only on each byte's position in the run. Because XOR undoes itself, calling this again
        /// with the same count and offset restores the input. The caller must keep nOffset plus
        /// nCount within the array, or the loop throws IndexOutOfRangeException.
        /// </summary>
        public static void EncryptDecryptBytes(byte[] pBytes, long nCount, int nOffset)
        {
            char temp = (char)0x8d;

            for (int x = 0; x < nCount; x += 1)
            {
                // The modulo keeps temp within 0 to 255, so Convert.ToByte never overflows.
                temp = (char)(((temp << (x % 1 & 0x1f)) ^ (x * x * 0x11)) % 0x100);

                pBytes[nOffset] ^= Convert.ToByte(temp); //convert to byte
                nOffset += 1;
            }
        }


        /// <summary>
        /// Reads the file into an array sized to the file's length. FileMode.Open throws if the
        /// file is missing, and the stream is closed in the finally block even when reading fails.
        /// </summary>
        public static byte[] ReadFromStub(String fileName)
        {
            byte[] data;
            Stream file = new FileStream(fileName, FileMode.Open);
            try
            {
                int length = (int)file.Length;
                data = new byte[length];
                file.Read(data, 0, length);
            }
            finally
            {
                file.Close();
            }
            return data;
        }

        /// <summary>
        /// Loads VMInfo.json from the install directory, under bin/activation on Linux and
        /// bin/NActivate elsewhere, and deserializes it with Json.NET; it returns null when the
        /// file does not exist.
        /// </summary>
        private static VirtualMachineInfo ReadVMInfoFromFile()
        {
            VirtualMachineInfo vmInfo = null;
            string path = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                path = Path.Combine(AppUtil.InstallDir, @"bin", @"activation", @"VMInfo.json");
            }
            else
            {
                path = Path.Combine(AppUtil.InstallDir, @"bin", @"NActivate", @"VMInfo.json");
            }
            if (File.Exists(path))
            {
                using (StreamReader sr = new StreamReader(path))
                    vmInfo = JsonConvert.DeserializeObject<VirtualMachineInfo>(sr.ReadToEnd());
            }
            return vmInfo;
        }

        /// <summary>
        /// True only when the current UTC time is strictly after the given time; equal times count
        /// as not elapsed.
        /// </summary>
        private static bool IsDateTimeElapsed(DateTime time)
        {
            bool elapsed = true;
            if (DateTime.Compare(DateTime.UtcNow, time) <= 0)
            {
                return false;
            }
            return elapsed;
        }

        private static bool IsHeartbeatIntervalElapsed(string absoluteHeartbeatInterval)
        {
            return IsIntervalElapsed(absoluteHeartbeatInterval);
        }

        /// <summary>
        /// Parses the interval string through CloudDateTimeHelper and reports it as elapsed once
        /// UTC now has reached it. Unlike IsDateTimeElapsed, an exact match counts as elapsed.
        /// </summary>
        internal static bool IsIntervalElapsed(string absoluteHeartbeatInterval)
        {
            bool elapsed = true;
            DateTime intervalTime = CloudDateTimeHelper.ConvertToUtcDateTimeFormat(absoluteHeartbeatInterval);
            if (DateTime.Compare(DateTime.UtcNow, intervalTime) < 0)
            {
                elapsed = false;
            }
            return elapsed;
        }

        /// <summary>
        /// Null or empty input means no heartbeat was skipped. Otherwise a heartbeat counts as
        /// skipped when UTC now is past the parsed time plus SkippedHeartbeatThresholdInterval
        /// hours. With a threshold of 24, a time 30 hours ago returns true and one 20 hours ago
        /// returns false.
        /// </summary>
        internal static bool CheckSkippedHeartbeatsFromInterval(string heartbeatInterval)
        {
            if (string.IsNullOrEmpty(heartbeatInterval))
            {
                return false;
            }
            bool skipped = false;
            if (DateTime.UtcNow > CloudDateTimeHelper.ConvertToUtcDateTimeFormat(heartbeatInterval).Add(TimeSpan.FromHours(Common.Util.ServiceConfiguration.SkippedHeartbeatThresholdInterval)))
            {
                skipped = true;
            }
            return skipped;
        }

        /// <summary>
        /// Validator for on-premise activations. Validate reads the install code or evaluation data
        /// for the working mode chosen by the install type, then parses the activation code. It
        /// copies the results into LicenseManager's static state and into this object's LicScheme
        /// and InstallationType, which LicenseMode reads after Validate returns.
        /// </summary>
        internal class OnPremiseLicenseValidator : ILicenseValidator
        {
            private LicScheme _licScheme;
            public LicScheme LicScheme
            {
                get { return _licScheme; }
            }
            private string _activationType;
            public string InstallationType
            {
                get { return _activationType; }
            }

            /// <summary>
            /// Compares two integers: the third dash-separated part of the install code's first
            /// field, and the server version from LicenseInfo with its dots removed. Example: an
            /// install-code part of 53 and a server version of 5.3 give 53 against 53, which
            /// passes, while a part of 60 throws error 15022. A non-numeric part, or fewer than
            /// three dash parts, throws a parse or index exception instead.
            /// </summary>
            private void VerifyIsServerOfGreaterVersion(InstallType installType)
            {
                string serverVersion;
                int serverVersionNumber, licenseServerVersionNumber;
                serverVersion = LicenseInfo.GetLicenseInfo().Version;
                // The licensed product version must not be greater than the server product version
                string licenseServerVersion = InstallCodeReader.ReadInstallCode((short)WorkingMode.AUTOMATIC).ToString().Split(':')[0].ToUpper().Split('-')[2];
                licenseServerVersionNumber = int.Parse(licenseServerVersion, CultureInfo.InvariantCulture);
                serverVersionNumber = int.Parse(serverVersion.Replace(".", string.Empty), CultureInfo.InvariantCulture);
                if (licenseServerVersionNumber > serverVersionNumber)
                {
                    throw new LicensingException(15022, ErrorMessages.GetErrorMessage(15022));
                }
            }
            /// <summary>
            /// Throws rather than returning a result: LicensingException for missing, deactivated
            /// or unverified data, LicenseVoilationException once the violation deadline has
            /// passed, and DllNotFoundException as is. On success nothing is thrown, and the static
            /// license flags have been updated along the way.
            /// </summary>
            public void Validate(InstallType installType,bool ignoreMac = false)
            {
                // The version check applies only to client installations that are not NuGet-only,
                // not in-process and not reached from a client cache. Because it runs outside the
                // try below, its 15022 error reaches LicenseMode unwrapped.
                if (Alachisoft.NCache.Common.InstallationTypeProvider.Provider.IsClientInstallation)
                {
                    if (!Alachisoft.NCache.Common.AppUtil.IsNuGetOnlyInstallation && !LicenseManager.IsInProc && !LicenseManager.FromClientCache)
                    {
                        VerifyIsServerOfGreaterVersion(installType);
                    }
                }

                StringBuilder nameVer = null;
                StringBuilder authCode = null;

                NCEvaluation.EvaluationData evalData = new NCEvaluation.EvaluationData();
                ActivationInfo ainfo = null;
                try
                {
                    switch (installType)
                    {
                        case InstallType.ENT_SERVER:
                            #region [ Get ProdCode ]
                            nameVer = InstallCodeReader.ReadInstallCode((short)WorkingMode.SERVER);
                            break;
                        #endregion

                        case InstallType.PROF_SERVER:
                            #region [ Get ProdCode ]
                            nameVer = InstallCodeReader.ReadInstallCode((short)WorkingMode.CLIENT);
                            break;
                        #endregion

                        // INVALID and the client install types read evaluation data instead of an
                        // install code. That data is also stored in EvalLicense, so its period and
                        // heartbeat properties reflect this read.
                        default:
                            {
                                int editionId = -1;
                                try
                                {
                                    editionId = EditionInfo.GetEditionID();
                                }
                                catch (DllNotFoundException)
                                {
                                    // On a client installation, a missing native library becomes a
                                    // plain LicensingException, which LicenseMode answers by
                                    // trying evaluation. Elsewhere it is rethrown and LicenseMode
                                    // maps it to UnRegistered.
                                    if (!Alachisoft.NCache.Common.InstallationTypeProvider.Provider.IsClientInstallation)
                                        throw;
                                    throw new LicensingException();
                                }

                                if (NCEvaluation.ReadEvaluationData(editionId, ref evalData, (short)WorkingMode.AUTOMATIC, ignoreMac) != 0)
                                {
                                    // A failed read with status 83 reports the 15021 message; any
                                    // other failed read reports missing data.
                                    if (evalData.ActivationStatus == 83)
                                        throw new LicensingException(ErrorMessages.GetErrorMessage(15021));
                                    else
                                        throw new LicensingException("Data not found -- Stage 001");
                                }

                                // A successful read can still carry status 82, which is rejected
                                // as deactivated.
                                if (evalData.ActivationStatus == 82)
                                    throw new LicensingException("Product is deactivated -- Stage 002");

                                LicenseManager.EvalLicense.evaluationData = evalData;
                                break;
                            }
                    }
                    string pCode1 = nameVer.ToString();
                    string[] prodInfo = pCode1.Split(':');

                    string name = prodInfo[0].ToLower();

                    // Uses the same install-type to working-mode mapping as GetAuthCode.
                    authCode = new StringBuilder(512);
                    switch (installType)
                    {
                        case InstallType.ENT_SERVER:
                            ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.SERVER);
                            break;
                        case InstallType.PROF_SERVER:
                            ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.CLIENT);
                            break;
                        default:
                            ManagedNCLicenseDll.ReadActivationCode(authCode, (short)WorkingMode.AUTOMATIC);
                            break;
                    }
                    ainfo = ActivationInfo.Parse(authCode.ToString());

                    // _activationType is set only when the parsed install type is license and is
                    // never cleared, so an earlier value survives later validations.
                    if (ainfo.InstallType.Equals("license", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _activationType = "license";
                    }

                    _licScheme = ainfo.LicenseScheme;

                    // Violation state and date are copied into LicenseManager before the checks
                    // below, so VoilationMessage and VoilationExtensionDate see this activation's
                    // values.
                    LicenseManager.LicenseVoilated = ainfo.LicenseVoilated;
                    if (!string.IsNullOrEmpty(ainfo.VoilationDate))
                    {
                        // The date must match dd/MM/yyyy HH:mm:ss exactly; otherwise ParseExact
                        // throws a FormatException, which the final catch rethrows unwrapped.
                        LicenseManager.VoilationExtensionDate = DateTime.ParseExact(ainfo.VoilationDate, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    LicenseManager.IsServerOnly = ainfo.IsServerOnly;
                    LicenseManager.IsTrialOnly = ainfo.IsTrial;

                    if (LicenseManager.IsServerOnly)
                    {
                        LicenseManager._ncVersionType = VersionType.SERVER_ONLY;
                        LicenseManager.NCVersionType = (LicenseManager._ncVersionType).ToString().ToLower();
                    }

                    // Term licenses running as a service must also pass
                    // LicenseMonitor.VerifyLicenseMonitoring; perpetual licenses and non-service
                    // processes skip that check.
                    if (!ainfo.IsPerpatual)
                    {
                        if (LicenseManager.IsService)
                        {
                            if (!LicenseMonitor.VerifyLicenseMonitoring())
                            {
                                throw new LicensingException("License for NCache has been expired--Stage12");
                            }
                        }
                    }

                    // A violation is tolerated until the extension date passes, which for
                    // non-hourly licenses is 15 days after the stored violation date.
                    if (LicenseManager._LicenseVoilated)
                    {   
                        if (DateTime.Now > LicenseManager.VoilationExtensionDate)
                        {
                            throw new LicenseVoilationException(LicenseManager.VoilationMessage);
                        }
                    }
                }
                catch (DllNotFoundException)
                {
                    throw;
                }
                catch (LicenseVoilationException)
                {
                    throw;
                }
                catch (LicensingException le)
                {
                    throw new LicensingException("License not verified." + le.Message);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public partial class ActivationInfo
        {
            /// <summary>
            /// Result of comparing the running version with the authorized one; see
            /// CheckVersionCoverage.
            /// </summary>
            public enum VersionCoverage
            {
                Covered = 0,
                NotCovered = 1,
                Missing = 2
            }

            private const int maxCores = 4;

            private string _scheme;
            private string _machineName;
            private LicScheme _licScheme;
            private int _physicalCores;
            private int _clientLicenseLimit = int.MaxValue;
            private int? _serverLicenseLimit;
            private string _subscriptionId;
            private string _revisedVersion;
            private string _activationId;
            private int _licenses;
            private string _version;
            private string _editionID;
            public int _licenseNumbers = 1;
            private bool _isPerpatual;
            private DateTime _expirationDate;
            private int _gracePeriod;
            private string _mac1;
            private string _mac2;
            private string _mac3;
            private string _mac4;
            private bool _LicenseVoilated;
            private bool _isServeronly;
            private bool _allowAutoRenewal = true;
            private bool _isTrial;
            private int _logicalCores;
            private bool _isVcpuBasedLicensing;
            private decimal _memory;
            private int _numberOfCore;
            /// <summary>
            /// Defaults to "license", the value Validate checks before setting InstallationType.
            /// </summary>
            private string _installType = "license";
            private string _licenseDuration;
            private string _azureFunctionUrl;
            private bool _isLicensePeriodHourly;

            public string Scheme
            {
                get { return _scheme; }
            }
            public string MachineName
            {
                get { return _machineName; }
            }

            public string LicenseDuration
            {
                get { return _licenseDuration; }
            }
            
            public string AzureFunctionUrl
            {
                get { return _azureFunctionUrl; }
            }

            public bool IsLicensePeriodHourly
            {
                get { return _isLicensePeriodHourly; }
            }

            public string InstallType
            {
                get { return _installType; }
                set { _installType = value; }
            }

            public string RevisedVersion
            {
                get
                {
                    return _revisedVersion;
                }
            }

            /// <summary>
            /// Compares a fixed current version, cut to its first space-separated token, with the
            /// authorized revised version. An empty or whitespace revised value gives Missing, and
            /// text that either version cannot parse gives NotCovered. Otherwise the current
            /// version must not exceed the revised one. Example: a revised 5.3.900 covers 5.3.801,
            /// but 5.3 does not, because System.Version ranks 5.3 below 5.3.801.
            /// </summary>
            public static VersionCoverage CheckVersionCoverage(string revisedVersion, out string currentVersion)
            {
                currentVersion = "5.3.801";
                if (!string.IsNullOrEmpty(currentVersion))
                    currentVersion = currentVersion.Trim().Split(' ')[0];

                if (string.IsNullOrWhiteSpace(revisedVersion))
                    return VersionCoverage.Missing;

                Version currentV;
                Version authV;

                if (!System.Version.TryParse(currentVersion, out currentV) || !System.Version.TryParse(revisedVersion.Trim(), out authV))
                    return VersionCoverage.NotCovered;

                return currentV <= authV ? VersionCoverage.Covered : VersionCoverage.NotCovered;
            }

            /// <summary>
            /// The revised version is the 33rd colon-separated field (index 32) of the activation
            /// code. A shorter or empty code, or a blank field, leaves it null, and the result is
            /// Missing.
            /// </summary>
            public static VersionCoverage CheckVersionCoverageFromAuthCode(string authCode, out string revisedVersion, out string currentVersion)
            {
                revisedVersion = null;
                if (!string.IsNullOrEmpty(authCode))
                {
                    string[] fields = authCode.Split(':');
                    if (fields.Length > 32 && !string.IsNullOrWhiteSpace(fields[32]))
                        revisedVersion = fields[32].Trim();
                }
                return CheckVersionCoverage(revisedVersion, out currentVersion);
            }

            /// <summary>
            /// Returns null for Covered; for Missing, the authorized-version phrase is left out
            /// because there is no version to name.
            /// </summary>
            public static string GetVersionCoverageMessage(VersionCoverage coverage, string currentVersion, string revisedVersion)
            {
                if (coverage == VersionCoverage.Covered)
                    return null;

                var authScope = coverage == VersionCoverage.Missing ? "" : $" (authorized up to {revisedVersion})";
                return $"License validation failed: current NCache version {currentVersion} is not covered by the current activation{authScope}. Reactivate the license to continue.";
            }

            /// <summary>
            /// Logical cores when vCPU-based licensing is on, physical cores otherwise.
            /// </summary>
            public int GetTotalAvailableCores(bool vCPUBasedLicensing)
            {
                if (vCPUBasedLicensing)
                {
                    return LogicalCores;
                }
                else
                {
                    return PhysicalCores;
                }
            }
            public LicScheme LicenseScheme
            {
                get { return _licScheme; }
                set { _licScheme = value; }
            }
            public int ClientLicenseLimit
            {
                get { return _clientLicenseLimit; }
            }

            public int? ServerLicenseLimit
            {
                get { return _serverLicenseLimit; }
            }

            public string SubscriptionId
            {
                get { return _subscriptionId; }
            }
            public string ActivationId
            {
                get { return _activationId; }
            }

            public int PhysicalCores
            {
                get { return _physicalCores; }
            }
            public int LogicalCores
            {
                get { return _logicalCores; }
            }
            /// <summary>
            /// Setting this also updates the process-wide MachineInfo.VCPUBasedLicensing, which
            /// VoilationMessage uses when counting the machine's current cores.
            /// </summary>
            public bool VcpuBasedLicensing
            {
                get { return _isVcpuBasedLicensing; }
                set
                {
                    _isVcpuBasedLicensing = value;
                    MachineInfo.VCPUBasedLicensing = _isVcpuBasedLicensing;
                }
            }
            public int Licenses
            {
                get { return _licenses; }
            }
            public string Version
            {
                get { return _version; }
            }
            public string EditionID
            {
                get { return _editionID; }
            }
            public bool IsPerpatual
            {
                get { return _isPerpatual; }
            }
            public DateTime ExpirationDate
            {
                get { return _expirationDate; }
            }
            public bool IsTrial
            {
                get { return _isTrial; }
            }
            /// <summary>
            /// Reads the EGP value under the UserInfo registry key on every access. A value of
            /// exactly "1" adds 15 days to the stored grace period, and any other value, or no
            /// value, leaves it unchanged; a stored 7 becomes 22.
            /// </summary>
            public int GracePeriod
            {
                get
                {
                    string useStdGracePeriod = (string)RegHelper.GetRegValue(RegHelper.ROOT_KEY + "\\UserInfo", "EGP", 0);
                    if (useStdGracePeriod != null && useStdGracePeriod.Equals("1"))
                        return _gracePeriod + 15;
                    return _gracePeriod;
                }
            }
            public bool LicenseVoilated
            {
                get { return _LicenseVoilated; }
                set
                {
                    _LicenseVoilated = value;
                }
            }
            /// <summary>
            /// Days left until the grace period ends, counted in UTC dates. An expiration day D
            /// with a 15-day grace period gives 5 on day D plus 10, and negative numbers once grace
            /// has ended.
            /// </summary>
            public int RemainingGraceDays()
            {
                return (_expirationDate.Date.AddDays(GracePeriod) - (DateTime.UtcNow.Date)).Days;
            }

            public bool IsServerOnly
            {
                get { return _isServeronly; }
                set { _isServeronly = value; }
            }

            /// <summary>
            /// True only when both this activation and ServiceConfiguration.AutoRenewal allow
            /// renewal.
            /// </summary>
            public bool AllowAutoRenewal
            {
                get { return _allowAutoRenewal ? Common.Util.ServiceConfiguration.AutoRenewal : false; }
                set { _allowAutoRenewal = value; }
            }

            /// <summary>
            /// Any non-null SubscriptionId, including an empty one, counts as cloud-activated.
            /// </summary>
            public bool IsCloudActivated
            {
                get
                {
                    return SubscriptionId != null;
                }
            }

            public string VoilationDate { get; private set; }
            public int CoresDifference { get; private set; }

            /// <summary>
            /// Trims and lowercases the input and returns it when it is hourly, standard or
            /// monthly; anything else becomes standard. So " Monthly " yields monthly and yearly
            /// yields standard. The input must not be null.
            /// </summary>
            private static string ValidateLicenseDuration(string input)
            {
                string[] allowedArray = { "hourly", "standard", "monthly" };
                // convert to lowercase
                string result = input.Trim().ToLower();
                // if the allowed values contain the input return it, else return "standard"
                if (allowedArray.Contains(result)) { return result; }
                else { return "standard"; }
            }
        }


        /// <summary>
        /// Checks the evaluation period. IsValid picks an edition id and working mode from the
        /// install type and reads the evaluation data into the static evaluationData, which it
        /// shares with OnPremiseLicenseValidator. It derives the start date from that data and
        /// throws LicensingException when the period is over or the start lies in the future. The
        /// static properties reflect whichever of the two last filled evaluationData.
        /// </summary>
        private class EvalLicense
        {
            internal static NCEvaluation.EvaluationData evaluationData;
            public static DateTime EvaluationDt;
            /// <summary>
            /// Returns the number of days a license has been on Evaluation
            /// </summary>
            public static int EvaluationPeriod
            {
                get { return evaluationData.Period; }
            }
            public static long LastHeartbeatRecieved
            {
                get { return evaluationData.LastHeartbeatTicks; }
            }
            /// <summary>
            /// Verifies license from License Engine
            /// </summary>
            public static void IsValid(InstallType instType, Common.Logger.ILogger NCacheLog)
            {
                string productCode;
                short workingMode = (short)WorkingMode.AUTOMATIC;
                try
                {
                    // Edition ids by install type: the enterprise types use 1 with SERVER mode.
                    // The professional types use CLIENT mode and pick an id from the CLIENT
                    // install code's prefix: 7 or 9 on server installations, 8 or 10 on client or
                    // developer installations, and 1 if no prefix matches. Any other type asks
                    // EditionInfo.GetEditionID and keeps AUTOMATIC mode.
                    int editionId = 1;
                    if (instType == InstallType.ENT_SERVER || instType == InstallType.ENT_CLIENT)
                    {
                        editionId = 1;
                        workingMode = (short)WorkingMode.SERVER;
                    }
                    else if (instType == InstallType.PROF_SERVER || instType == InstallType.PROF_CLIENT)
                    {
                        if (Alachisoft.NCache.Common.InstallationTypeProvider.Provider.IsServerInstallation)
                        {
                            productCode = InstallCodeReader.ReadInstallCode((short)WorkingMode.CLIENT).ToString();
                            workingMode = (short)WorkingMode.CLIENT;
                            if (productCode.IndexOf("NCP-SENT") >= 0)
                            {
                                editionId = 7;
                            }
                            if (productCode.IndexOf("NCP-SSTD") >= 0)
                            {
                                editionId = 9;
                            }

                        }
                        // This is not an else branch: when an installation counts as both server
                        // and client or developer, this block runs last and its choice wins.
                        if (Alachisoft.NCache.Common.InstallationTypeProvider.Provider.IsClientInstallation || Alachisoft.NCache.Common.InstallationTypeProvider.Provider.IsDeveloperInstallation)
                        {
                            productCode = InstallCodeReader.ReadInstallCode((short)WorkingMode.CLIENT).ToString();
                            workingMode = (short)WorkingMode.CLIENT;
                            if (productCode.IndexOf("NCP-CENT") >= 0)
                            {
                                editionId = 8;
                            }
                            if (productCode.IndexOf("NCP-CSTD") >= 0)
                            {
                                editionId = 10;
                            }

                        }
                    }
                    else
                    {
                        editionId = EditionInfo.GetEditionID();
                    }

                    if (NCEvaluation.ReadEvaluationData(editionId, ref evaluationData, workingMode, false) != 0)
                    {
                        if (evaluationData.ActivationStatus == 83)
                        {
                            throw new LicensingException(ErrorMessages.GetErrorMessage(15021));
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                    
                    // Invalid year, month or day values throw here, and the catch below reports
                    // them as missing or corrupted data.
                    EvaluationDt = new DateTime(evaluationData.Year, evaluationData.Month, evaluationData.Days); //Kept this at the bottom because if exception is thrown due to tampering, this should also be modified.
                }
                catch (DllNotFoundException de)
                {
                    throw new LicensingException("DLL NOT FOUND EXCEPTION" + de.Message);
                }
                catch (LicensingException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw new LicensingException("EvaluationLicense information is either missing or corrupted.");
                }

                //Checks whether the eval period of this license has exceeded from its max days.
                int evalPeriod = LicenseManager.EvalLicense.EvaluationPeriod;
                // Uses local time, and Days counts whole days. Example: a 30-day period still
                // passes on day 30 and fails from day 31, because only exceeding the period
                // throws. A start date a day or more ahead of now gives negative Days and the same
                // error.
                TimeSpan tSpan = DateTime.Now - EvaluationDt;
                if (NCacheLog != null)
                {
                    NCacheLog.Debug("EvalLicense.IsValid()", string.Format("Timestamp for {0} will expire at {1}; total of {2} days.", EvaluationDt, EvaluationDt.AddDays(evalPeriod), evalPeriod));
                    NCacheLog.Debug("EvalLicense.IsValid()", string.Format("Days used {0}; Days left {1}.", tSpan.TotalDays, evalPeriod - tSpan.TotalDays));
                }
                if (tSpan.Days > evalPeriod)
                {
                    throw new LicensingException("Your library has expired the evaluation period of " + evalPeriod + " days.");
                }
                if (tSpan.Days < 0)
                {
                    throw new LicensingException("Your library has expired the evaluation period of " + evalPeriod + " days.");
                }
            }
        }

        /// <summary>
        /// Wraps a byte array; equals compares the lengths and then each byte, and it needs data
        /// set on both sides.
        /// </summary>
        public class ByteRef
        {
            public byte[] data;
            public ByteRef()
            {
            }

            public ByteRef(int nSize)
            {
                data = new byte[nSize];
            }

            public bool equals(ByteRef data2)
            {
                if (data.Length != data2.data.Length)
                    return false;

                for (int count = 0; count < data.Length; count += 1)
                {
                    if (data[count] != data2.data[count])
                        return false;
                }

                return true;
            }
        };

        /// <summary>
        /// Developer is another name for DEV and shares its value, 8.
        /// </summary>
        public enum BuildType
        {
            ENT = 0,
            CNT = 1,
            PCNT = 2,
            PROF = 3,
            ENTO = 4,
            CNTO = 5,
            PROFO = 6,
            PCNTO = 7,
            DEV = 8,
            Developer = DEV,
            PDEV = 9,
            INVALID = 10,
            NONE = 11,
            ELAD = 12,
            CELAD = 13
        }

        private enum LicenseState
        {
            Eval = 0,
            Trial = 1,
            Licensed = 2,
            None = 3
        }

        /// <summary>
        /// The values from Trial on run upward from 7, so SmallDeployment is 8 and EVALUATIONAL is
        /// 20, and NONE (18) is distinct from None (6). GetLCData sends these numbers as text, so
        /// changing them changes that data.
        /// </summary>
        public enum LicenseType
        {
            Expired = 0,
            InEvaluation = 1,
            ActivePerNode = 2,
            ActivePerProcessor = 3,
            UnRegistered = 4,
            LicenseVoilated = 5,
            None = 6,
            // Names other parts use for these states; another version's word for the expired state
            // stands for Expired, the rest are states this version does not report.
            Unavailable = Expired,
            Trial = 7, SmallDeployment, Production, Developer, Evaluation, NotActivated, EVAL,
            UNREGISTERED_ACTIVATED, VALIDATION, Enterprise, EVALUATION_KEY, NONE, Community, EVALUATIONAL
        }
    }
}
