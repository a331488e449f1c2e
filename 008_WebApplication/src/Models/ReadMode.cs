namespace WebApplication.Models
{
    /// <summary>
    /// Values of a paging request's Brief: Full (0) reads whole rows, anything else the short form.
    /// </summary>
    public static class ReadMode
    {
        public const int Full = 0;
    }
}
