/*
 * Turns the JSON of a Kubernetes pod, deserialized into these classes by Newtonsoft.Json, into the
 * memory and whole cores its containers are limited to. GetPodResources walks each container's
 * "limits" map and passes each quantity string to ParseQuantity, which maps its suffix to a
 * multiplier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Kubernetes
{
    /// <summary>The part of a Kubernetes pod object (API v1) that holds its containers' resource limits.</summary>
    public class PodV1
    {
        [JsonProperty("spec")]
        public PodSpec Spec { get; set; }

        /// <summary>The memory (GB) and cores the pod's containers are limited to, summed.</summary>
        public PodResources GetPodResources()
        {
            PodResources resources = new PodResources();
            decimal cores = 0;
            if (Spec?.Containers != null)
            {
                foreach (PodContainer container in Spec.Containers)
                {
                    // A container without limits adds nothing, so a pod with none at all gives 0
                    // memory and 0 cores.
                    if (container.Resources?.Limits == null) continue;
                    // Memory goes from bytes to GB by dividing by 1024³, so "2Gi" parses to
                    // 2147483648 and adds 2, and "512Mi" adds 0.5.
                    if (container.Resources.Limits.TryGetValue("memory", out string memory))
                        resources.Memory += ParseQuantity(memory) / (1024m * 1024m * 1024m);
                    if (container.Resources.Limits.TryGetValue("cpu", out string cpu))
                        cores += ParseQuantity(cpu);
                }
            }
            // Cores are rounded up only after summing, so two containers at "500m" give 1, and
            // "1500m" plus "1" gives 3.
            resources.LogicalProcessors = decimal.Ceiling(cores);
            return resources;
        }

        /// <summary>A Kubernetes quantity ("2Gi", "512M", "500m", "4") as a plain number.</summary>
        private static decimal ParseQuantity(string quantity)
        {
            // Each suffix pairs with the factor at the same index. Binary suffixes are powers of
            // 1024, decimal ones powers of 1000, and "m" is a thousandth, so "500m" is 0.5.
            string[] suffixes = { "Ki", "Mi", "Gi", "Ti", "k", "M", "G", "T", "m" };
            decimal[] factors = { 1024m, 1024m * 1024, 1024m * 1024 * 1024, 1024m * 1024 * 1024 * 1024, 1e3m, 1e6m, 1e9m, 1e12m, 0.001m };
            for (int i = 0; i < suffixes.Length; i++)
            {
                if (quantity.EndsWith(suffixes[i], StringComparison.Ordinal))
                    return decimal.Parse(quantity.Substring(0, quantity.Length - suffixes[i].Length), CultureInfo.InvariantCulture) * factors[i];
            }
            // A bare number such as "4" parses as is; any other text throws.
            return decimal.Parse(quantity, CultureInfo.InvariantCulture);
        }
    }

    public class PodSpec
    {
        [JsonProperty("containers")]
        public List<PodContainer> Containers { get; set; }
    }

    public class PodContainer
    {
        [JsonProperty("resources")]
        public PodContainerResources Resources { get; set; }
    }

    public class PodContainerResources
    {
        [JsonProperty("limits")]
        public Dictionary<string, string> Limits { get; set; }
    }

    /// <summary>The resources a pod may use: memory in GB and whole cores.</summary>
    public class PodResources
    {
        public decimal Memory { get; set; }
        public decimal LogicalProcessors { get; set; }
    }
}
