/*
 * Gathers billing settings when the object is constructed. It creates a Kubernetes info object and
 * loads the pod details only when the process runs inside Kubernetes. It then reads the install
 * type, product code, hourly flag, server plan and token path from environment variables. A
 * missing variable becomes "unknown". Any failure is logged as an event and rethrown, so no partly
 * built config reaches a caller. MeterInterval and BackfillWindow are not set here and stay zero
 * unless the caller assigns them.
 */
using Alachisoft.NCache.Common;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Alachisoft.NCache.Hosting.Service.Metering.Billing
{
    /// <summary>
    /// Configuration for the hourly billing pipeline, read from environment variables.
    /// </summary>
    public sealed class BillingConfig
    {
        public string InstallType { get; set; }

        public string TokenPath { get; set; }
        public string IsHourlyServer { get; set; }
        public string ServerPlan { get; set; }
        public string ProductCode { get; set; }

        /// <summary>
        /// Number of AWS metering units to charge per hour. Default 1.
        /// </summary>
        public int Quantity { get; set; } = 1;

        public bool IsHourly { get; set; } = false;

        /// <summary>
        /// Wall-clock interval for the meter cycle.
        /// </summary>
        public TimeSpan MeterInterval { get; set; }

        public TimeSpan BackfillWindow { get; set; }


        /// <summary>
        /// Grace window, 6h by default. Overridden by NC_MOCK_GRACE_WINDOW_HOURS (when > 0) only when InstallType=mock.
        /// </summary>
        public TimeSpan GraceWindow { get; private set; } = TimeSpan.FromHours(6);


        public string ConfigMapName => "ncache-store";
        /// <summary>
        /// Set only by the constructor, and never null on a constructed config. MiscUitl and
        /// UsageReportStoreProviderFactory read it to choose the Kubernetes identity or store.
        /// </summary>
        public Alachisoft.NCache.Common.Kubernetes KubernetesInfo { get; }

        public BillingConfig()
        {
            try
            {
                KubernetesInfo = new Alachisoft.NCache.Common.Kubernetes();
                if (KubernetesInfo.IsRunningInKubernetes)
                {
                    KubernetesInfo.LoadKubernetesInfo();
                }

                // Runs after the Kubernetes load, so a Kubernetes failure skips the environment
                // reads and ends in the catch below.
                LoadEnviromentVariables();
            }
            catch (Exception ex)
            {
                var message = $"[BillingConfig] K8s initialization skipped: {ex.Message}";
                Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "BillingConfig() : tick error (swallowed): " + message,
                     EventLogEntryType.Error, EventCategories.Error, EventID.NCacheGeneral);
                throw ex;
            }
        }

        private void LoadEnviromentVariables()
        {
            InstallType = Environment.GetEnvironmentVariable("NC_INSTALL_TYPE") ?? "unknown";
            ProductCode = Environment.GetEnvironmentVariable("NC_PRODUCT_CODE") ?? "unknown";
            string? hourlyValue = Environment.GetEnvironmentVariable("NC_IS_HOURLY");
            // bool.TryParse is case-insensitive: "TRUE" gives true, while "yes", "1" or a missing
            // variable gives false.
            IsHourly = bool.TryParse(hourlyValue, out bool isHourly) && isHourly;
            ServerPlan = Environment.GetEnvironmentVariable("NC_SERVER_PLAN") ?? "unknown";
            TokenPath = Environment.GetEnvironmentVariable("TOKEN_PATH") ?? "unknown";

            // Example: InstallType "Mock" with NC_MOCK_GRACE_WINDOW_HOURS=2 sets the window to 2h.
            // A value of "0", "-3" or "abc", or any non-mock install, keeps the 6h default.
            if (string.Equals(InstallType, "mock", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(Environment.GetEnvironmentVariable("NC_MOCK_GRACE_WINDOW_HOURS"), out int mockGraceHours)
                && mockGraceHours > 0)
            {
                GraceWindow = TimeSpan.FromHours(mockGraceHours);
            }
        }
    }
}
