/*
 * Holds two console printers for NActivate that share no state: a banner naming the tool and its
 * version, and the text listing the command forms and their options.
 */
using System;

namespace Alachisoft.NCache.Activate
{
    /// <summary>What NActivate prints before it works, and its help (/? or -h).</summary>
    static class Helper
    {
        internal static void PrintLogo()
        {
            // The version is read at run time from the assembly that holds this class, so it
            // follows the build's assembly version.
            Console.WriteLine("NActivate - licence activation utility, version " + typeof(Helper).Assembly.GetName().Version);
            // A blank line keeps the banner apart from whatever is printed next.
            Console.WriteLine();
        }

        internal static void PrintUsage()
        {
            // The usage lines are joined with the platform newline and written in one WriteLine
            // call, which also ends the last line.
            Console.WriteLine(string.Join(Environment.NewLine,
                "Usage:",
                "  NActivate /k <licence key> /v <environment> [options]   activate online",
                "  NActivate /k <licence key> /v <environment> /m [options]   print the offline activation request URL",
                "  NActivate /auth <authentication code>                     complete an offline activation",
                "  NActivate /k <licence key> /d [/m]                        deactivate (online, or print the offline URL)",
                "  NActivate -RegisterNCacheForEvaluation -k <evaluation key> -EvaluationKey [/f ..] [/l ..] [/comp ..]",
                "",
                "Options:",
                "  /f <first name>  /l <last name>  /e <email>  /comp <company>  /city <city>  /s <state>",
                "  /c <country>  /z <zip>  /p <phone>  /a <auth code>",
                "  /n <client licences>     /installtype <install type>   /ld <licence duration, default standard>",
                "  /mac <MAC address>       /r  reactivate   /ar  auto-renewal   /recurring",
                "  /local   with Kubernetes: do not activate online when no code is stored",
                "  /i       skip the administrator check   /log  only log the activation data to ActData.txt",
                "  /nologo  /?  this help"));
        }
    }
}
