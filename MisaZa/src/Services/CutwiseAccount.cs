/*
 * Plain holder pairing a user name with a token, with no validation.
 */
namespace MisaZa.Services
{
    public class CutwiseAccount
    {
        public string UserName { get; set; }
        public string Token { get; set; }
    }
}
