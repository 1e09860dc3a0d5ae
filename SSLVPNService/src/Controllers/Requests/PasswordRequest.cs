namespace SSLVPNService.Controllers.Requests
{
    /// <summary>
    /// The password carries no validation attribute, so empty or missing values reach the handler.
    /// </summary>
    public class PasswordRequest
    {
        /// <summary>
        /// Устанавливаемый пароль.
        /// </summary>
        public string Password { get; set; }
    }
}
