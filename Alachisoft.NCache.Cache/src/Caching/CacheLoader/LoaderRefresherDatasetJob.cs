/*
 * Holds one dataset's refresh schedule: its name, schedule expression, startup and refresh-once
 * flags, schedule option and refresh preference. As a Quartz job, Execute runs when the trigger
 * fires and passes the job stored in the job data map to CacheLoaderRefresherManager.RegisterJob.
 * Serialize and Deserialize write and read the same six values in compact form, and Clone copies
 * them into a new instance.
 */
using System;
using System.Threading.Tasks;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Quartz;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    [Serializable]
    public class LoaderRefresherDatasetJob : ICompactSerializable, IJob, ICloneable
    {
        /// <summary>
        /// Used to identify the Scheduler against the  scheduler instance.
        /// </summary>
        public String Name { get; set; }
        public bool LoadAtStartUp { get; set; }
        public bool RefreshOnce { get; set; }

        public String ScheduleExpression { get; set; }

        public DatasetScheduleOption ScheduleOption { get; set; }

        public RefreshPreference Preference { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            JobDataMap jobMap = context.JobDetail.JobDataMap;

            // The job data map must hold the manager under "CLRmanagerInstance" and the job under
            // "RefresherJob"; a value of another type makes the cast throw. The job registered is
            // the one from the map, not this instance.
            CacheLoaderRefresherManager _managerInstace = (CacheLoaderRefresherManager)jobMap.Get("CLRmanagerInstance");

            LoaderRefresherDatasetJob _jobInstance = (LoaderRefresherDatasetJob)jobMap.Get("RefresherJob");
            await _managerInstace.RegisterJob(_jobInstance, context);
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes: name, expression, the two flags, then both
        /// enums as Int32. Reordering or adding a field on one side alone breaks reading.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            this.Name = reader.ReadObject() as string;
            this.ScheduleExpression = reader.ReadObject() as string;
            this.LoadAtStartUp = reader.ReadBoolean();
            this.RefreshOnce= reader.ReadBoolean();
            this.ScheduleOption = (DatasetScheduleOption)reader.ReadInt32();
            this.Preference = (RefreshPreference)reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(this.Name);
            writer.WriteObject(this.ScheduleExpression);
            writer.Write(this.LoadAtStartUp);
            writer.Write(this.RefreshOnce);
            writer.Write((int)this.ScheduleOption);
            writer.Write((int)this.Preference);
        }
        /// <summary>
        /// All copied values are strings, bools or enums, so the clone and the original share
        /// nothing that can be changed in place.
        /// </summary>
        public object Clone()
        {
            return new LoaderRefresherDatasetJob
            {
                Name = this.Name,
                LoadAtStartUp = this.LoadAtStartUp,
                RefreshOnce = this.RefreshOnce,
                ScheduleExpression = this.ScheduleExpression,
                ScheduleOption = this.ScheduleOption,
                Preference = this.Preference
            };
        }
    }
}
