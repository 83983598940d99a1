/*
 * Declares the operations a cache manager offers, most of them asynchronous and cancellable,
 * covering configuration, cache lifecycle, providers, performance logs and notifications.
 */
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.PremiseProvider.Model;

using Alachisoft.NCache.Config.NewDom;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.PremiseProvider.Interfaces
{
    public interface ICacheManager
    {
        /// <summary>
        /// Every option after the token has a default, so a call with only the model and the token
        /// uses false for each flag, an empty registerAs and no post-action context.
        /// </summary>
        Task<bool[]> ApplyConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool supressNotofication = false, bool updateMap = false, string registerAs = "", bool hotApply = false, PostActionContext postActionContext = null);
        Task<bool[]> ApplyHotConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken);
        void Initialize();
        bool IsApplyFeasible(long size);
        Task ResetCacheConfiguration(SecurityModel securityModel, CancellationToken cancellationToken);
        /// <summary>
        /// The argument has the same shape as the result of GetProviders, a dictionary from string
        /// keys to byte arrays.
        /// </summary>
        Task DeployProvider(Dictionary<string, byte[]> filesData, CancellationToken cancellationToken);
        Task<bool[]> CreateCacheAsync(bool isExistingIndexDirectory, SecurityModel securityModel,CancellationToken cancellationToken);
        /// <summary>
        /// The persisted data stays unless the caller passes true.
        /// </summary>
        Task RemoveCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false);
        Task RestartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool isGracefulShutdown = false);
        Task StartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false);
        /// <summary>
        /// isGracefulShutdown has no default here, while RestartCacheAsync defaults it to false, so
        /// every stop call must choose it.
        /// </summary>
        Task StopCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool isGracefulShutdown, bool suppressNotification = false);
        Task SavePerfmonLogs(string filePath,CancellationToken cancellation);
        List<NotificationInfo> GetNotification();
        string GetOSPlatForm();
        Task<Dictionary<string, byte[]>> GetProviders(CancellationToken cancellationToken);
    }
}
