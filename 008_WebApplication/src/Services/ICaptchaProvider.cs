namespace WebApplication.Services
{
    /// <summary>
    /// A captcha check that a deployment may register; the registration looks it up by name and
    /// skips the check when none is registered.
    /// </summary>
    public interface ICaptchaProvider
    {
        /// <summary>
        /// Whether the captcha answered for the scene ("register") under the session id passed.
        /// </summary>
        bool Validate(string scene, string sid);
    }
}
