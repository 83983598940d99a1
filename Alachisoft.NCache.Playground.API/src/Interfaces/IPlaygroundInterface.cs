/*
 * Declares the operations a playground service offers: choosing a sample language, looking up
 * operations and their code, configuring a cache, building and running a project, checking for
 * sample updates and logging usage. Only signatures are given, and the interface itself enforces
 * no call order.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Playground.API.Models;
using Alachisoft.NCache.Playground.API.Models.Common;
using Alachisoft.NCache.Playground.API.Models.Requests;
using Alachisoft.NCache.Playground.API.Models.Responses;
using Alachisoft.NCache.Playground.API.Models.Samples;

namespace Alachisoft.NCache.Playground.API.Interfaces
{
    public interface IPlaygroundInterface
    {
        bool SetSampleLang(string sampleLang);
        Feature AllOperations(string sampleLang);
        ValidPath ValidPathsForOperations(string sampleLang);
        bool PathExists(IList<string> operations, string sampleLang);
        bool SampleExists(string sampleLang);
        /// <summary>
        /// Besides the bool result, a url is handed back through the out parameter, which every
        /// implementation must assign before returning.
        /// </summary>
        bool Logout(string pgLevel, string userId, out string url);
        LevelOption LevelOptions(string level);
        CacheOperationDTO GetOperation(IList<string> operationList, string sampleLang);
        OperationJson ExtractCode(OperationsParam requestParams);
        string GetMachineIp();
        SampleAddress GetSamplesAddress();
        bool ConfigureCache(ConfigureRequest request);
        bool CompileAndRunProject(BuildRequest request);
        void ExecuteCode(ExecuteRequest requestParams);
        bool ValidateExecutable(OperationsParam reqParams);
        bool UpdateSamples();
        GitResponse CheckUpdate();
        void LogUsage(LogUsageRequest request, string userId, string clientIp);
        void RemoveCompiledFolder(OperationsParam requestParams);
        string ResetCode(CopyFile fileInfo);
    }
}
