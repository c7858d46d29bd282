/*
 * Sign-in form: a required email checked for address format, a required password shown as a
 * password field, and a remember-me choice.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels
{
    public class LoginViewModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; } = null!;

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = null!;

        public bool RememberMe { get; set; }
    }
}
