/*
 * Writes fixed schedule labels into the page's output: day-of-month numbers 20 to 31, a "Last"
 * day, the week ordinals First to Fourth plus Last, and the seven weekday names Monday to Sunday.
 * Each method writes exactly one string and keeps no state. The only thing the methods share is
 * the page's current output writer, so they must run while the page is rendering. The order of the
 * labels in the output follows the order in which callers invoke the methods, not the order in
 * which they are declared. Because the methods are private, only code inside this partial class
 * can call them.
 */
using Alachisoft.NCache.Management.WebConfiguration;
using Alachisoft.NCache.WebManager;
using Alachisoft.NCache.WebManager.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace QuaroTix.Pages.LocalCaches
{
    public partial class Pages_LocalCaches_settings : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #line hidden
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth20Async()
        {
            // WriteLiteral writes its text without HTML encoding. Plain digits like these need no
            // encoding, so the output would be the same either way.
            WriteLiteral("20");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth21Async()
        {
            WriteLiteral("21");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth22Async()
        {
            WriteLiteral("22");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth23Async()
        {
            WriteLiteral("23");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth24Async()
        {
            WriteLiteral("24");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth25Async()
        {
            WriteLiteral("25");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// The day numbers run from 20 to 31 with no gaps, one method per number.
        /// </summary>
        private async System.Threading.Tasks.Task WriteDayOfMonth26Async()
        {
            WriteLiteral("26");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth27Async()
        {
            WriteLiteral("27");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth28Async()
        {
            WriteLiteral("28");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth29Async()
        {
            WriteLiteral("29");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteDayOfMonth30Async()
        {
            WriteLiteral("30");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Thirty-one is the highest day number written here. WriteLastDayOfMonthAsync supplies a
        /// label for the month's final day, whatever its number.
        /// </summary>
        private async System.Threading.Tasks.Task WriteDayOfMonth31Async()
        {
            WriteLiteral("31");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Writes the same text, "Last", as WriteLastWeekAsync. The two are separate methods, so
        /// editing one label leaves the other unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task WriteLastDayOfMonthAsync()
        {
            WriteLiteral("Last");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// The week ordinals are First, Second, Third and Fourth, followed by Last from
        /// WriteLastWeekAsync, giving five week labels in total.
        /// </summary>
        private async System.Threading.Tasks.Task WriteFirstWeekAsync()
        {
            WriteLiteral("First");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteSecondWeekAsync()
        {
            WriteLiteral("Second");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteThirdWeekAsync()
        {
            WriteLiteral("Third");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteFourthWeekAsync()
        {
            WriteLiteral("Fourth");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Its text matches WriteLastDayOfMonthAsync, so nothing in the rendered output shows which
        /// of the two produced it.
        /// </summary>
        private async System.Threading.Tasks.Task WriteLastWeekAsync()
        {
            WriteLiteral("Last");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// The seven weekday methods each write the full English day name, starting with Monday.
        /// </summary>
        private async System.Threading.Tasks.Task WriteMondayAsync()
        {
            WriteLiteral("Monday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteTuesdayAsync()
        {
            WriteLiteral("Tuesday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteWednesdayAsync()
        {
            WriteLiteral("Wednesday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteThursdayAsync()
        {
            WriteLiteral("Thursday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteFridayAsync()
        {
            WriteLiteral("Friday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        private async System.Threading.Tasks.Task WriteSaturdayAsync()
        {
            WriteLiteral("Saturday");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Sunday is the seventh and final weekday label. Its position in the output still depends
        /// only on when a caller invokes this method.
        /// </summary>
        private async System.Threading.Tasks.Task WriteSundayAsync()
        {
            WriteLiteral("Sunday");
        }
        #pragma warning restore 1998
    }
}
