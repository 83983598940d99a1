namespace Alachisoft.NCache.Playground.API.Models
{
    public class SampleAddress
    {
        public SampleAddress()
        {
            
        }
        /// <summary>
        /// IP address of the Machine on which the sample is running.
        /// </summary>
        public string MachineIp { get; set; }
        
        /// <summary>
        /// IP address of the provided Address.
        /// </summary>
        public string Address { get; set; }
    }
}
