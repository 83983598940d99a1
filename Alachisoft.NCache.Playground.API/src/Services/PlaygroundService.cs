/*
 * Serves the playground's code samples from a folder tree on disk. A JSON config file names a root
 * folder, and each public method rebuilds paths below root/sampleLang from a list of operation
 * folder names. Feature and operation JSON files are read with Newtonsoft.Json, and code regions
 * are cut from source files by CodeExtraction. Edited code is written back to the sample, then a
 * build script, a configuration script or a built program is launched through ExecutableProcess,
 * which gets a SignalR hub URL built from the current HTTP request. Samples are fetched through
 * GitOperation, and usage and logout events are posted as multipart forms to configured URLs.
 */
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Playground.API.Extraction;
using Alachisoft.NCache.Playground.API.Interfaces;
using Alachisoft.NCache.Playground.API.Models;
using Alachisoft.NCache.Playground.API.Models.Common;
using Alachisoft.NCache.Playground.API.Models.Requests;
using Alachisoft.NCache.Playground.API.Models.Responses;
using Alachisoft.NCache.Playground.API.Models.Samples;
using Alachisoft.NCache.Playground.API.Processes;
using Alachisoft.NCache.Playground.API.RepoOperations;
using Alachisoft.NCache.Playground.API.ResourceMessages;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Playground.API.Services;

/// <summary>
/// Keeps no state between calls besides the injected services and paths read once in the
/// constructor; the config file is read again by each operation, so edits to it take effect without
/// a restart.
/// </summary>
public class PlaygroundService : IPlaygroundInterface
{
    private IConfiguration _appSettingsConfiguration;
    private ILoggerInterface _logger;

    /// <summary>
    /// Search patterns passed to Directory.GetFiles when looking for the built .NET assembly or
    /// Java archive in a sample's bin folder.
    /// </summary>
    private readonly string _dotnetExtension = "*.dll";
    private readonly string _javaExtension = "*.jar";
    /// <summary>
    /// Name of the backup of a sample's code file, kept in the code folder beside it; the code is
    /// copied here once, before the first edit.
    /// </summary>
    private readonly string _copiedFileName = "temp_program.txt";
    /// <summary>
    /// Subfolder of a code folder that holds build output; it is searched for executables and for
    /// the app config file.
    /// </summary>
    private readonly string _binFolderName = "bin";
    private readonly string _configFile;
    /// <summary>
    /// Passed to ExecutableProcess as its first argument when the configuration script runs.
    /// </summary>
    private readonly string _configurationJsonFile;
    private readonly string _buildFile;
    /// <summary>
    /// Appended to the scheme and host of the current request to form the SignalR hub URL.
    /// </summary>
    private readonly string _hubEndPoint;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public PlaygroundService(IConfiguration configuration,IHttpContextAccessor httpContextAccessor,
        ILoggerInterface logger)
    {
        _appSettingsConfiguration = configuration;
        // The path is resolved against the current directory once, here. A missing
        // APP_CONFIGURATION key gives null, and GetFullPath then throws, so the service can't be
        // built without that key.
        _configFile = Path.GetFullPath(GetConfiguration("APP_CONFIGURATION"));
        _configurationJsonFile = GetConfiguration("CACHE_CONFIGURATION");
        _buildFile = GetConfiguration("BUILD_SAMPLE");
        _hubEndPoint = GetConfiguration("HUB_ENDPOINT");
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Colon-separated keys such as "ALACHISOFT_URL:BASE_URL" reach nested sections. A missing key
    /// returns null; an empty string comes back only when no configuration was injected.
    /// </summary>
    private string GetConfiguration(string sectionName)
    {
        if (_appSettingsConfiguration != null)
        {
            return _appSettingsConfiguration.GetSection(sectionName)
                .Value;
        }
        return "";
    }

    /// <summary>
    /// Reads the config, makes RootDirectory absolute and writes the whole object back with
    /// System.Text.Json, so later readers of the file see a full root path. Always returns true;
    /// failures surface as exceptions.
    /// </summary>
    public bool SetSampleLang(string sampleLang)
    {
        var configData = GetConfigurationData();
        var tempPath=Path.GetFullPath(configData.RootDirectory);
        configData.RootDirectory=tempPath;
        var jsonString=System.Text.Json.JsonSerializer.Serialize(configData);
        WriteToFile(_configFile,jsonString);
        return true;
    }

    /// <summary>
    /// Only overwrites an existing file; a missing one is not created but reported with its name
    /// and folder.
    /// </summary>
    public bool WriteToFile(string file, string value)
    {
        if (!File.Exists(file))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(file), Path.GetFullPath(Path.GetDirectoryName(file))));
        }
        File.WriteAllText(file, value);
        return true;
    }


    /// <summary>
    /// Throws when the file is missing or when its JSON deserializes to null (for example, a file
    /// holding only null). A partly filled object is returned as it is.
    /// </summary>
    public ConfigDetail GetConfigurationData()
    {
        if (!File.Exists(_configFile))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(_configFile), Path.GetFullPath(Path.GetDirectoryName(_configFile))));
        }
        using (StreamReader configReader = File.OpenText(_configFile))
        {
            var data = (ConfigDetail)new JsonSerializer().Deserialize(configReader, typeof(ConfigDetail));
            if (data != null)
            {
                return data;
            }
            
            throw new Exception(string.Format(Messages.JSON_DATA_NULL, Path.GetFileName(_configFile)));
        }
    }

    public LevelOption LevelOptions(string level)
    {
        var data = GetConfigurationData();
        // OptionsFile is used as a folder that holds one JSON file per level.
        return GetLevelOptionInternal(Path.GetFullPath(data.OptionsFile), level);
    }

    private LevelOption GetLevelOptionInternal(string optionsDirectory, string level)
    {
        if (!Directory.Exists( optionsDirectory))
        {
            throw new Exception(string.Format(Messages.DIRECTORY_MISSING, optionsDirectory));
        }
        // For level "Level 1" the file read is Level1.json, because GetFileName removes spaces but
        // keeps case.
        var levelName = Path.GetFullPath(Path.Combine(optionsDirectory,GetFileName(level, ".json")));
        if (!File.Exists(Path.Combine(levelName)))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(optionsDirectory),
                Path.GetDirectoryName(optionsDirectory)));
        }
        using (StreamReader levelJson = File.OpenText(levelName))
        {
            // Unlike the other readers here, a null result is handed back instead of raising
            // JSON_DATA_NULL.
            return (LevelOption)new JsonSerializer().Deserialize(levelJson, typeof(LevelOption));
        }
    }

    /// <summary>
    /// Reads directory/file as a Feature. Throws FILE_MISSING when the file is absent and
    /// JSON_DATA_NULL when it deserializes to null.
    /// </summary>
    private Feature GetFeaturesInternal(string directory, string file)
    {
        var filePath = Path.Combine(directory, file);
        if (!File.Exists(filePath) )
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, file, directory));
        }
        using (StreamReader feature = File.OpenText(filePath))
        {
            var featureData = (Feature)new JsonSerializer().Deserialize(feature, typeof(Feature));

            if (featureData != null)
            {
                return featureData;
            }
            
            throw new Exception(string.Format(Messages.JSON_DATA_NULL, Path.GetFileName(file)));
        }
    }

    /// <summary>
    /// With RootDirectory "samples", sampleLang "dotnet" and JsonFile "features.json", this reads
    /// samples/dotnet/features.json, resolved against the current directory.
    /// </summary>
    public Feature AllOperations(string sampleLang)
    {
        var configData = GetConfigurationData();
        var directory = Path.GetFullPath(configData.RootDirectory);
        directory=Path.Combine(directory,sampleLang);
        var featuresData = GetFeaturesInternal(directory, configData.JsonFile);
        if (featuresData == null)
        {
            throw new Exception(string.Format(Messages.FEATURE_MISSING, configData.JsonFile, directory));
        }
        return featuresData;
    }

    /// <summary>
    /// Collects the Path of every operation of every feature into one flat list, in file order;
    /// duplicate paths are kept.
    /// </summary>
    public ValidPath ValidPathsForOperations(string sampleLang)
    {
        var configData = GetConfigurationData();
        var directory = Path.GetFullPath(configData.RootDirectory);
        directory=Path.Combine(directory,sampleLang);
        var featuresData = GetFeaturesInternal(directory, configData.JsonFile);
        if (featuresData == null)
        {
            throw new Exception(string.Format(Messages.FEATURE_MISSING, configData.JsonFile, directory));
        }
        
        var validFeatures = new ValidPath();
        validFeatures.paths = new List<string>();

        foreach (var feature in featuresData.Features)
        {
            foreach (var operation in feature.Operations)
            {
                validFeatures.paths.Add(operation.Path);
            }
        }
        return validFeatures;
    }

    /// <summary>
    /// Same pattern as the other readers: FILE_MISSING for an absent file, JSON_DATA_NULL for a
    /// null result.
    /// </summary>
    private CacheOperationDTO GetOperationByTypeInternal(string jsonFolder, string fileName)
    {
        var jsonFile = Path.Combine(jsonFolder, fileName);
        if (!File.Exists(jsonFile))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(fileName), jsonFolder));
        }
        using (StreamReader featureOperations = File.OpenText(jsonFile))
        {
            var operations = (CacheOperationDTO)new JsonSerializer().Deserialize(featureOperations, typeof(CacheOperationDTO));
            if (operations != null)
            {
                return operations;
            }
            
            throw new Exception(string.Format(Messages.JSON_DATA_NULL, fileName));
        }
    }

    /// <summary>
    /// Each list entry is one nested folder, so ["caching", "basic"] reads JsonFile from
    /// root/sampleLang/caching/basic. An empty list reads the language folder's own JSON file.
    /// </summary>
    public CacheOperationDTO GetOperation(IList<string> operationList, string sampleLang)
    {
        var configData = GetConfigurationData();
        var directory = Path.GetFullPath(configData.RootDirectory);
        directory = Path.Combine(directory, sampleLang);
        foreach (var operationDirectory in operationList)
        {
            directory = Path.Combine(directory, operationDirectory);
        }
        if (!Directory.Exists(directory))
        {
            throw new Exception(string.Format(Messages.DIRECTORY_MISSING, directory));
        }
        return GetOperationByTypeInternal(directory, configData.JsonFile);
    }

    /// <summary>
    /// Removes every space, keeps case and appends the extension: "Add Item" with ".json" gives
    /// "AddItem.json".
    /// </summary>
    private string GetFileName(string fileName, string fileType)
    {
        return fileName.Replace(" ", string.Empty) + fileType;
    }

    /// <summary>
    /// A new CodeExtraction is built on each call with the region marker, and it reads the source
    /// file at csFilePath itself.
    /// </summary>
    private string ExtractCodeInternal(string regionToDisplay, string csFilePath)
    {
        CodeExtraction extraction = new CodeExtraction(regionToDisplay);
        return extraction.Extract(csFilePath);
    }

    private string GetOperationLevelCode(string file, string region)
    {
        if (!File.Exists(file))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(file),
                Path.GetDirectoryName(file)));
        }
        return ExtractCodeInternal(region, file);
    }

    private OperationJson GetJsonDetails(string directory, string fileName)
    {
        var jsonFile = Path.Combine(directory, fileName);
        if (!File.Exists(jsonFile))
        {
            throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(jsonFile), directory));
        }
        using (StreamReader operationJson = File.OpenText(jsonFile))
        {
            return (OperationJson)new JsonSerializer().Deserialize(operationJson, typeof(OperationJson));
        }
    }
    
    /// <summary>
    /// The last entry names the operation, not a folder. With two or more entries, all but the last
    /// are joined below the root, so ["caching", "basic", "Add"] gives root/caching/basic. A single
    /// entry is itself the folder: ["caching"] gives root/caching. An empty list makes
    /// FirstOrDefault yield null, and Path.Combine throws.
    /// </summary>
    private string GetOperationDirectory(string operationDirectory, IList<string> operationType)
    {
        if (operationType.Count > 1)
        {
            operationType = operationType.SkipLast(1).ToList();
            foreach (var directory in operationType)
            {
                operationDirectory = Path.Combine(operationDirectory, directory);
            }
        }
        else
        {
            operationDirectory = Path.Combine(operationDirectory, operationType.FirstOrDefault());
        }
        
        return operationDirectory;
    }

    /// <summary>
    /// Finds the operation folder, reads &lt;operation name without spaces&gt;.json from its code
    /// subfolder, then fills each tab. Console tabs get the marked region of their source file,
    /// how-to tabs get the full file text, and other tabs keep only their resolved path.
    /// </summary>
    public OperationJson ExtractCode(OperationsParam requestParams)
    {
        var configData = GetConfigurationData();
        var rootDirectory = Path.GetFullPath(configData.RootDirectory);
        rootDirectory=Path.Combine(rootDirectory,requestParams.SampleLang);
        // The last entry is both the operation name and the base name of its JSON file.
        var operationType = requestParams.OperationType.LastOrDefault();
        var operationDirectory = GetOperationDirectory(rootDirectory, requestParams.OperationType);
        var directory = Path.Combine(operationDirectory, configData.CodeDirectory);
        if (!Directory.Exists(directory))
        {
            throw new Exception(string.Format(Messages.DIRECTORY_MISSING, directory));
        }
        var operationDetails = GetJsonDetails(directory, GetFileName(operationType, ".json"));
        if (operationDetails == null)
        {
            throw new Exception(string.Format(Messages.JSON_DATA_NULL, GetFileName(operationType, ".json")));
        }
        if (operationDetails.Tabs == null)
        {
            throw new Exception(Messages.TAB_MISSING);
        }
        

        foreach (var operationOption in operationDetails.Tabs)
        {
            // Tab paths in the JSON are relative to the operation folder, not the code subfolder;
            // the caller receives the absolute path.
            operationOption.Path = Path.GetFullPath(Path.Combine(operationDirectory,operationOption.Path));
            // If a tab sets both flags, Console wins and no details are read.
            if (operationOption.Console)
            {
                operationOption.Code = GetOperationLevelCode(operationOption.Path, configData.RegionToDisplay);
            }
            else if (operationOption.HowTo)
            {
                if (!File.Exists(operationOption.Path))
                {
                    throw new Exception(string.Format(Messages.FILE_MISSING, Path.GetFileName(operationOption.Path),
                        Path.GetDirectoryName(operationOption.Path)));
                }

                operationOption.Details = ReadDetails(operationOption.Path);
            }
        }
        if (operationDetails.Configuration != null)
        {
            if (!string.IsNullOrEmpty(operationDetails.Configuration.ScriptDirectory))
            {
                // The operation folder is already absolute, so the caller gets a full script path.
                operationDetails.Configuration.ScriptDirectory = Path.Combine(operationDirectory,operationDetails.Configuration.ScriptDirectory);
            }
        }
        return operationDetails;
    }

    /// <summary>
    /// Returns the whole file as one string; nothing is extracted or trimmed.
    /// </summary>
    private string ReadDetails(string path)
    {
        using (StreamReader file = new StreamReader(path))
        {
            return file.ReadToEnd();
        }
    }

    /// <summary>
    /// Takes the first .dll in the order the folder is listed and derives &lt;name&gt;.exe.config
    /// from it, so bin holding Sample.dll gives bin/Sample.exe.config. With no .dll the name
    /// becomes ".exe.config". Whether that file exists is not checked.
    /// </summary>
    private string GetAppConfigPath(string bin)
    {
        var exeFile = Directory.GetFiles(bin, _dotnetExtension).FirstOrDefault();
        exeFile = Path.GetFileNameWithoutExtension(exeFile);
        string appConfigFileName = exeFile + ".exe.config";
        return Path.Combine(bin, appConfigFileName);
    }

    /// <summary>
    /// The script folder is checked before anything else. Then the code folder and its app config
    /// are located, and the result of RunConfigurationScript is returned; the usage-logging flag is
    /// passed as 0.
    /// </summary>
    public bool ConfigureCache(ConfigureRequest request)
    {
        if (!Directory.Exists(request.ScriptPath))
        {
            throw new Exception(string.Format(Messages.DIRECTORY_MISSING, request.ScriptPath));
        }
        var configData = GetConfigurationData();
        string codeDirectory = GetCodeDirectory(request.OperationType, configData,request.SampleLang);
        var appConfigPath = GetAppConfigPath(Path.Combine(codeDirectory,_binFolderName));
        string SignalRUrl = GetSignalRUrl();
        ExecutableProcess process = new ExecutableProcess(_configurationJsonFile, SignalRUrl,
            request.SignalR.ClientId,request.SignalR.ConnectionId, request.SignalR.WebProcessId, request.SampleLang, _logger,_appSettingsConfiguration,0);
        return process.RunConfigurationScript(request.CacheName, request.ScriptPath, appConfigPath, request.Servers);
    }

    private string GetSignalRUrl()
    {
        var currentRequest = _httpContextAccessor.HttpContext.Request;
        var url = $"{currentRequest.Scheme}://{currentRequest.Host}{_hubEndPoint}";
        _logger.LogInformation("SignalR connection url is " + url + " ");
        return url;
    }
    
    private void StartExecution(string exe, ExecuteRequest request)
    {
        var signalRUrl = GetSignalRUrl();
        // int.TryParse leaves 0 when the value is missing or not an integer (for example "true"),
        // so the process then receives 0.
        int.TryParse(GetConfiguration("ALACHISOFT_URL:LOG_USAGE_DATA"), out var logUsageData);
        var process = new ExecutableProcess(exe,signalRUrl, request.SignalR.ClientId,request.SignalR.ConnectionId, request.SignalR.WebProcessId, request.SampleLang,_logger,_appSettingsConfiguration,logUsageData);
        process.Start();
    }

    /// <summary>
    /// Throws EXE_NOT_BUILD when nothing has been built for the operation. GetExecutable already
    /// throws for most such cases before the checks below.
    /// </summary>
    public void ExecuteCode(ExecuteRequest requestParams)
    {
        var configData = GetConfigurationData();
        var codeDirectory = GetCodeDirectory(requestParams.OperationType, configData,requestParams.SampleLang);

        var executable = GetExecutable(codeDirectory, requestParams.OperationType.LastOrDefault(), requestParams.SampleLang);
        if (string.IsNullOrEmpty(executable))
        {
            throw new Exception(Messages.EXE_NOT_BUILD);
        }
        if (!File.Exists(executable))
        {
            throw new Exception(Messages.EXE_NOT_BUILD);
        }
        StartExecution(executable, requestParams);
    }
    
    /// <summary>
    /// A missing bin folder yields an empty string instead of an exception. For "dotnet", the .dll
    /// whose name equals the operation, ignoring case, is chosen, so "AddItem" can pick
    /// bin/additem.dll. For "java", the first .jar is taken, whatever its name. Any other language,
    /// or no match, throws EXE_NOT_BUILD.
    /// </summary>
    private string GetExecutable(string directory, string operation, string sampleLang)
    {
        var executablePath = Path.Combine(directory, "bin");
        if (!Directory.Exists(executablePath))
        {
            return "";
        }
        string executable="";
        // ToLower makes the language comparison ignore case, so "DotNet" matches too.
        if (sampleLang.ToLower().Equals("dotnet"))
        {
            executable =Directory.GetFiles(executablePath, _dotnetExtension).FirstOrDefault(filePath => Path.GetFileNameWithoutExtension(filePath).Equals(operation, StringComparison.OrdinalIgnoreCase));
        }
        else if (sampleLang.ToLower().Equals("java"))
        {
            executable = Directory.GetFiles(executablePath, _javaExtension).FirstOrDefault();
        }
        
        if (string.IsNullOrEmpty(executable))
        {
            throw new Exception(Messages.EXE_NOT_BUILD);
        }
        if (!File.Exists(executable))
        {
            throw new Exception(string.Format(Messages.EXE_MISSING, executablePath));
        }
        return executable;
    }
    
    /// <summary>
    /// Applies the same folder rule as GetOperationDirectory, then appends CodeDirectory and
    /// requires that the result exists, throwing DIRECTORY_MISSING otherwise.
    /// </summary>
    private string GetCodeDirectory(IList<string> directories, ConfigDetail details, string sampleLang)
    {
        string operation = directories.LastOrDefault();
        var rootDirectory = Path.GetFullPath(details.RootDirectory);
        rootDirectory=Path.Combine(rootDirectory,sampleLang);
        if (directories.Count > 1)
        {
            directories = directories.SkipLast(1).ToList();
            foreach (var directory in directories)
            {
                rootDirectory = Path.Combine(rootDirectory, directory);
            }
        }
        else
        {
            rootDirectory = Path.Combine(rootDirectory, operation);
        }
        rootDirectory=Path.Combine(rootDirectory, details.CodeDirectory);
        if (!Directory.Exists(rootDirectory))
        {
            throw new Exception(string.Format(Messages.DIRECTORY_MISSING, rootDirectory));
        }
        return rootDirectory;
    }

    /// <summary>
    /// Unlike GetOperation, the root is not made absolute here. True only when JsonFile exists
    /// under root/sampleLang followed by every entry of operations, the last one included.
    /// </summary>
    public bool PathExists(IList<string> operations, string sampleLang)
    {
        var data = GetConfigurationData();
        var path = data.RootDirectory;
        path=Path.Combine(path,sampleLang);
        foreach (var operation in operations)
        {
            path=Path.Combine(path,operation);
        }
        path = Path.Combine(path, data.JsonFile);
        if (File.Exists(path))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only when the language folder exists under the configured root.
    /// </summary>
    public bool SampleExists(string sampleLang)
    {
        var data = GetConfigurationData();
        var path = data.RootDirectory;
        path=Path.Combine(path,sampleLang);
        if (Directory.Exists(path))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A missing bin folder gives false. A missing code folder, or a bin without a matching build,
    /// makes the called helpers throw instead of returning false.
    /// </summary>
    public bool ValidateExecutable(OperationsParam reqParams)
    {
        var configData = GetConfigurationData();
        var codeDirectory = GetCodeDirectory(reqParams.OperationType, configData,reqParams.SampleLang);
        var executable = GetExecutable(codeDirectory, reqParams.OperationType.LastOrDefault(), reqParams.SampleLang);
        if (string.IsNullOrEmpty(executable))
        {
            return false;
        }
        
        if (!File.Exists(executable))
        {
            return false;
        }
        return true;

    }

    /// <summary>
    /// Pairs the cluster bind IP from the shared service configuration with the absolute sample
    /// root. Throws IP_NOT_FOUND when the IP is null or RootDirectory is empty.
    /// </summary>
    public SampleAddress GetSamplesAddress()
    {
        var configData = GetConfigurationData();
        var ip = Common.Util.ServiceConfiguration.BindToClusterIP;
        if (ip != null)
        {
            if (!string.IsNullOrEmpty(configData?.RootDirectory))
            {
                return new SampleAddress{MachineIp=ip.ToString(),Address = Path.GetFullPath(configData.RootDirectory)};
            }
        }

        throw new Exception(Messages.IP_NOT_FOUND);
    }

    /// <summary>
    /// Returns the first IPv4 address that the host name resolves to, in the order DNS lists them.
    /// </summary>
    public string GetMachineIp()
    {
        return Dns.GetHostEntry(Dns.GetHostName()).AddressList
            .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
    }

    /// <summary>
    /// Each call builds a new GitOperation from the repository URL, branch, absolute root and ref
    /// file in the config, plus the hub URL of the current request.
    /// </summary>
    public bool UpdateSamples()
    {
        var configData = GetConfigurationData();
        GitOperation gitOperation = new GitOperation(configData.SampleGitUrl, configData.GitBranch,
            Path.GetFullPath(configData.RootDirectory), configData.RefFile,GetSignalRUrl());
        return gitOperation.UpdateSamples();
    }

    public GitResponse CheckUpdate()
    {
        var configData = GetConfigurationData();
        GitOperation gitOperation = new GitOperation(configData.SampleGitUrl, configData.GitBranch,
            Path.GetFullPath(configData.RootDirectory), configData.RefFile,GetSignalRUrl());
        // When the root folder doesn't exist yet, samples are fetched before the update check, and
        // the result of that fetch is discarded.
        if (!Directory.Exists(configData.RootDirectory))
        {
            gitOperation.UpdateSamples();
        }

        return gitOperation.CheckUpdate();
    }

    /// <summary>
    /// Saves the original code file as temp_program.txt, writes the user's code into the code file,
    /// then runs the build script in the code folder. The backup is made only when none exists, so
    /// later edits never replace the original text that ResetCode restores from.
    /// </summary>
    public bool CompileAndRunProject(BuildRequest request)
    {
        var configData = GetConfigurationData();
        var rootDirectory=Path.GetFullPath(configData.RootDirectory);
        rootDirectory=Path.Combine(rootDirectory,request.SampleLang);
        var operationDirectory = GetOperationDirectory(rootDirectory, request.OperationType);
        var directory=Path.Combine(operationDirectory,configData.CodeDirectory);
        CodeExtraction extraction = new CodeExtraction(configData.RegionToDisplay);
        try
        {
            string SignalRUrl = GetSignalRUrl();
            if (!File.Exists(Path.Combine(directory, _copiedFileName)))
            {
                File.Copy(Path.Combine(directory, request.CodeFile), Path.Combine(directory, _copiedFileName));
            }
            // A failed update throws CODE_UPDATE_FAILED before the build starts; by then the
            // backup has already been written.
            if (!extraction.UpdateCode(Path.Combine(directory, request.CodeFile), request.Code))
            {
                throw new Exception(string.Format(Messages.CODE_UPDATE_FAILED, _configFile, Path.Combine(directory, request.CodeFile)));
            }
            // The build script path is resolved against the current directory on each call, while
            // the config file path was fixed in the constructor.
            ExecutableProcess process = new ExecutableProcess(Path.GetFullPath(_buildFile), SignalRUrl,
                request.SignalR.ClientId,request.SignalR.ConnectionId, request.SignalR.WebProcessId, request.SampleLang, _logger,_appSettingsConfiguration,0);
            return process.RunBuildScript(directory);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Does nothing unless LOG_USAGE_DATA is set. Convert.ToBoolean accepts "true" or "false" in
    /// any case and throws on other text such as "1". The fields go out as a multipart form body,
    /// and the call blocks on .Result.
    /// </summary>
    public void LogUsage(LogUsageRequest request, string userId, string clientIp)
    {
        var logUsage=GetConfiguration("ALACHISOFT_URL:LOG_USAGE_DATA");
        if (!string.IsNullOrEmpty(logUsage))
        {
            var isEnabled = Convert.ToBoolean(logUsage);
            if (isEnabled)
            {
                var logUrl = GetConfiguration("ALACHISOFT_URL:BASE_URL");
                logUrl +=GetConfiguration("ALACHISOFT_URL:LOG");
                _logger.LogInformation("logging url is : "+logUrl);
                var queryParams = new Dictionary<string, string>()
                {
                    { "session_id", userId },
                    { "page", request.Page },
                    { "activity_type", request.ActivityType },
                    { "level", request.Level.ToString().ToUpper() },
                    { "client_ip", clientIp },
                    { "lang", request.SampleLang}
                };
                // For level "on_prem", in any case, the license registry is loaded and its user
                // email is sent in place of the client IP.
                if (request.Level.ToLower().Equals("on_prem"))
                {
                    Licensing.RegistryUtil.RegUtil.LoadRegistry();
                    var userEmail = Licensing.RegistryUtil.RegUtil.LicenseProperties.UserInfo.Email;
                    queryParams.TryAdd("email_addr",userEmail);
                    queryParams.Remove("client_ip");
                }
                using (HttpClient httpClient = new HttpClient())
                {
                    // Failures of the POST are logged, not thrown. Because .Result wraps errors in
                    // AggregateException, they reach the general catch. A non-success status is
                    // not treated as an error.
                    try
                    {
                        using (var content = new MultipartFormDataContent())
                        {
                            // Add POST data as content
                            foreach (var param in queryParams)
                            {
                                _logger.LogInformation($"setting key: {param.Key} and value: {param.Value} in {content}");
                                content.Add(new StringContent(param.Value), param.Key);
                            }

                            var response = httpClient.PostAsync(logUrl, content).Result;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        _logger.LogError("Error sending POST request to Logging Server: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error sending POST request to Logging Server: " + ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the same code folder path as CompileAndRunProject and ResetCode.
    /// </summary>
    public void RemoveCompiledFolder(OperationsParam requestParams)
    {
        var configData = GetConfigurationData();
        var rootDirectory=Path.GetFullPath(configData.RootDirectory);
        rootDirectory=Path.Combine(rootDirectory,requestParams.SampleLang);
        var operationDirectory = GetOperationDirectory(rootDirectory, requestParams.OperationType);
        var directory=Path.Combine(operationDirectory,configData.CodeDirectory);
        
        if (Directory.Exists(Path.Combine(directory,_copiedFileName)))
        {
            RemoveCompiledFolderInternal(directory, _binFolderName);
        }
    }

    /// <summary>
    /// Deletes the target folder, rebuilds it from a recursive copy of the backup entry, then
    /// deletes the backup entry. The delete comes first because CopyTo throws when a same-named
    /// file already exists at the target.
    /// </summary>
    private void RemoveCompiledFolderInternal(string projectPath, string fileName)
    {
        DeleteDirectory(Path.Combine(projectPath, fileName));
        CopyDirectory(Path.Combine(projectPath, _copiedFileName), Path.Combine(projectPath, fileName), true);
        Directory.Delete(Path.Combine(projectPath, _copiedFileName),true);
    }

    /// <summary>
    /// A missing folder is ignored; an existing one is removed with all its contents.
    /// </summary>
    private void DeleteDirectory(string directoryToDelete)
    {
        if (Directory.Exists(directoryToDelete))
        {
            DirectoryInfo directory = new DirectoryInfo(directoryToDelete);
            directory.Delete(true);
        }
    }

    public void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        // Get information about the source directory
        var dir = new DirectoryInfo(sourceDir);

        // Check if the source directory exists
        if (!dir.Exists)
            throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");

        // Cache directories before we start copying
        DirectoryInfo[] dirs = dir.GetDirectories();

        // Create the destination directory
        Directory.CreateDirectory(destinationDir);

        // Get the files in the source directory and copy to the destination directory
        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir, file.Name);
            // CopyTo without overwrite throws IOException when the target file exists, so the
            // destination must not already hold files of the same names.
            file.CopyTo(targetFilePath);
        }

        // If recursive and copying subdirectories, recursively call this method
        if (recursive)
        {
            // dirs was listed before the destination was created, so copying a folder into its own
            // subtree doesn't recurse into the new copy.
            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir, true);
            }
        }
    }

    /// <summary>
    /// When the backup exists, its full text is written back into the code file through UpdateCode,
    /// and the backup is kept. Either way, the displayed region is then extracted from the code
    /// file. Without a backup the file is left unchanged.
    /// </summary>
    public string ResetCode(CopyFile fileInfo)
    {
        var configData = GetConfigurationData();
        var rootDirectory=Path.GetFullPath(configData.RootDirectory);
        rootDirectory=Path.Combine(rootDirectory,fileInfo.SampleLang);
        var operationDirectory = GetOperationDirectory(rootDirectory, fileInfo.OperationType);
        var directory=Path.Combine(operationDirectory,configData.CodeDirectory);
        CodeExtraction extraction = new CodeExtraction(configData.RegionToDisplay);
        if (File.Exists(Path.Combine(directory, _copiedFileName)))
        {
            string Code = extraction.GetCompleteCode(Path.Combine(directory, _copiedFileName));
            if (!extraction.UpdateCode(Path.Combine(directory, fileInfo.CodeFile), Code))
            {
                throw new Exception(string.Format(Messages.CODE_UPDATE_FAILED, _configFile, Path.Combine(directory, fileInfo.CodeFile)));
            }
        }
        return extraction.Extract(Path.Combine(directory, fileInfo.CodeFile));
    }

    /// <summary>
    /// Only level "l1", in any case, makes a call. The logout URL is returned through url even when
    /// the POST fails, and true comes back only on a success status. Other levels return false with
    /// url empty. An empty userId sends an empty form. Errors from .Result are not caught here and
    /// propagate as AggregateException.
    /// </summary>
    public bool Logout(string pgLevel,string userId,out string url)
    {
        url = "";
        if (pgLevel.ToLower().Equals("l1"))
        {
            var logoutUrl = GetConfiguration("ALACHISOFT_URL:BASE_URL");
            logoutUrl +=GetConfiguration("ALACHISOFT_URL:LOGOUT");
            url = logoutUrl;
            _logger.LogInformation("Logout Url: "+logoutUrl);
            Dictionary<string, string> queryParams = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(userId))
            {
                queryParams.Add("userId",userId);
            }

            using (HttpClient httpClient = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    // Add POST data as content
                    foreach (var param in queryParams)
                    {
                        content.Add(new StringContent(param.Value), param.Key);
                    }

                    var response = httpClient.PostAsync(logoutUrl, content).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        return false;
    }

   
}
