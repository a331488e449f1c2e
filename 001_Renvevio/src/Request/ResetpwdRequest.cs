/*
 * Carries a password reset with login name, mail, code and new password, plus a constant captcha
 * key string.
 */
namespace Renvevio.Request
{
    public class ResetpwdRequest
    {
        public const string ResetPasswordCaptchKey = "_resetpwd_captch_key_";
        //登录名
        public string Sid { get; set; }
       
        public string Mail { get; set; }

        public string Code { get; set; }

        public string Password { get; set; }
    }
}
