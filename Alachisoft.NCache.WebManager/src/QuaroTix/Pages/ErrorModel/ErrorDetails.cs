namespace QuaroTix.Pages.ErrorModel
{
    /// <summary>
    /// What the error page needs to rebuild an exception a page reported: its type's assembly-qualified
    /// name and the arguments of its constructor.
    /// </summary>
    public class ErrorDetails
    {
        public object[] Args { get; set; }
        public string ErrorFullName { get; set; }
    }
}
