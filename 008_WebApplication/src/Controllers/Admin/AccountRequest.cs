namespace WebApplication.Controllers.Admin
{
    /// <summary>
    /// Form for setting up the console account; a reset must give the current password.
    /// </summary>
    public class AccountRequest
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public bool Reset { get; set; }
        public string OrignalPassword { get; set; }
    }
}
