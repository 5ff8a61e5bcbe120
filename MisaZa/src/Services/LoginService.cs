/*
 * Declares LoginService, whose only member is an empty parameterless constructor; it holds no
 * state.
 */
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace MisaZa.Services
{
    class LoginService
    {
        public LoginService()
        {
            
        }
    }
}
