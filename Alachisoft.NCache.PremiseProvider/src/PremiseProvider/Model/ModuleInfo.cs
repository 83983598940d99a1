using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>A caching module of a cache as the settings pages show it: the form field of its
    /// enable checkbox and its parameters by the form field each is posted under.</summary>
    [Serializable]
    public class ModuleInfo : ICompactSerializable
    {
        public string CheckboxId { get; set; }

        public Dictionary<string, Parameter> Parameters { get; set; } = new Dictionary<string, Parameter>();

        /// <summary>The entry of a module: its checkbox field and its parameters by form field.</summary>
        public static ModuleInfo FromModule(Module module)
        {
            var info = new ModuleInfo { CheckboxId = module.ModuleName + "Enabled" };
            foreach (Parameter parameter in module.Parameters ?? new Parameter[0])
                info.Parameters[new string((module.ModuleName + parameter.Name).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()] = parameter;
            return info;
        }

        /// <summary>The settings pages keep the modules in their session in this form: the checkbox
        /// field, the count of parameters, then each parameter's form field, name and value.</summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(CheckboxId);
            writer.Write(Parameters.Count);
            foreach (KeyValuePair<string, Parameter> parameter in Parameters)
            {
                writer.WriteObject(parameter.Key);
                writer.WriteObject(parameter.Value.Name);
                writer.WriteObject(parameter.Value.ParamValue);
            }
        }

        public void Deserialize(CompactReader reader)
        {
            CheckboxId = reader.ReadObject() as string;
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string field = reader.ReadObject() as string;
                Parameters[field] = new Parameter { Name = reader.ReadObject() as string, ParamValue = reader.ReadObject() as string };
            }
        }
    }
}
