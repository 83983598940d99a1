/*
 * Contract to read command-line arguments and report whether the parameters are valid.
 */
namespace Alachisoft.NCache.Automation
{
    public interface IConfiguration
    {
        void InitializeCommandLinePrameters(string[] args);
        bool ValidateParameters();
    }
}
