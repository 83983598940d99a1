using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaroTix.Pages.ErrorModel
{
    /// <summary>
    /// The error page a page redirects to with the data of <c>AbstractPageModel.GetErrorRedirectData</c>:
    /// the exception is rebuilt from its details and its message is shown, or the given message when it
    /// can't be rebuilt.
    /// </summary>
    public class IndexModel : PageModel
    {
        public string ErrorMessage { get; private set; }

        public void OnGet(string errorMessage, string errorDetails)
        {
            ErrorMessage = errorMessage;
            if (string.IsNullOrEmpty(errorDetails)) return;

            var details = JsonConvert.DeserializeObject<ErrorDetails>(errorDetails);
            Type type = details?.ErrorFullName == null ? null : Type.GetType(details.ErrorFullName);
            if (type == null || !typeof(Exception).IsAssignableFrom(type)) return;

            object[] args = details.Args ?? Array.Empty<object>();
            var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length >= args.Length
                && c.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue));
            if (ctor == null) return;

            object[] values = ctor.GetParameters()
                .Select((p, i) => i < args.Length ? JToken.FromObject(args[i] ?? JValue.CreateNull()).ToObject(p.ParameterType) : p.DefaultValue)
                .ToArray();
            ErrorMessage = ((Exception)ctor.Invoke(values)).Message;
        }
    }
}
