/*
 * Supplies Razor extension methods on IHtmlHelper that build small HTML fragments: a heading and a
 * set of icon elements. Each method concatenates its markup into a string and wraps it in
 * HtmlString, which Razor writes to the page as markup. Image icons use paths relative to the
 * current page URL and share the wh_24 class; the font-icon variants use fa classes instead.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Text.Encodings.Web;

namespace QuaroTix.CustomHTMLHelper
{
    public static class HTMLHelper
    {
        /// <summary>
        /// Puts text inside an h3 element. The target argument does not appear in the output.
        /// </summary>
        public static HtmlString CustomLabel(this IHtmlHelper helper, string target, string text)
        {
            HtmlString retVal;
            retVal = new HtmlString(String.Format(@"<h3>" + text + @"</h3>"));

            return retVal;
        }


        /// <summary>
        /// The tooltip becomes the title attribute. For example, StartIcon("Start cache") renders
        /// an image whose title is "Start cache".
        /// </summary>
        public static HtmlString StartIcon(this IHtmlHelper helper, string tooltip = "Start")
        {
            HtmlString retVal;
            // "../images" resolves against the current page URL, one directory up, so the image
            // loads only from pages at the matching depth.
            retVal = new HtmlString(String.Format(@"<img src=""../images/start.png"" class=""wh_24 me-1"" title=""" + tooltip + @""" />"));

            return retVal;
        }

        public static HtmlString StopIcon(this IHtmlHelper helper)
        {
            HtmlString retVal;
            retVal = new HtmlString(String.Format(@"<img src=""../images/stop.png"" class=""wh_24 me-1"" title=""Stop"" />"));
            return retVal;
        }
        public static HtmlString RemoveIcon(this IHtmlHelper helper)
        {
            HtmlString retVal;
            retVal = new HtmlString(String.Format(@"<img src=""../images/remove.png"" class=""wh_24 me-1"" title=""Remove"" />"));
            return retVal;
        }

        public static HtmlString SpinnerIcon(this IHtmlHelper helper)
        {
            HtmlString retVal;
            // The spin class is shared with SpinnerIconSVG; only the image source differs between
            // the two.
            retVal = new HtmlString(String.Format(@"<img src = ""../images/spinner.png"" class=""wh_24 spin"" title=""Processing"">"));
            return retVal;
        }
        public static HtmlString SpinnerIconSVG(this IHtmlHelper helper)
        {
            HtmlString retVal;
            retVal = new HtmlString(String.Format(@"<img src = ""../images/spinnerLogin.svg"" class=""wh_24 spin"" title=""Processing"">"));
            return retVal;
        }
        public static HtmlString ShowStatsIcon(this IHtmlHelper helper, string tooltip = "Show Statistics")
        {
            HtmlString retVal;
            // This is a font icon, not an image, so it depends on the fa stylesheet being loaded
            // on the page.
            retVal = new HtmlString(String.Format(@"<i class=""fa fa-bar-chart fa-2x"" title=""" + tooltip + @"""></i>"));
            return retVal;
        }
        public static HtmlString ShowInformationIcon(this IHtmlHelper helper, string tooltip = "Info")
        {
            HtmlString retVal;
            retVal = new HtmlString(String.Format(@"<i class=""fa fa-info-circle fa-2x"" title=""" + tooltip + @"""></i>"));
            return retVal;
        }
        public static HtmlString PlusIcon(this IHtmlHelper helper, string tooltip = "Add")
        {
            HtmlString retVal;
            // Unlike the start, stop and remove icons, this one omits the me-1 spacing class.
            retVal = new HtmlString(String.Format(@"<img src = ""../images/add.png"" class=""wh_24"" title=""" + tooltip + @""">"));
            return retVal;
        }
    }


}
