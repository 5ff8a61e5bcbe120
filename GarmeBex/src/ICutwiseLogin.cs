using CutwiseAgentCommon.Models;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace GarmeBex
{
    public interface ICutwiseLogin
    {
        // the logged in user after each login, check or logout; Id < 0 when nobody is logged in
        Subject<CutwiseUserInfo> UserInfoStream { get; }
        Task Login(string login, string password);
        Task CheckLogin();
        Task Logout();
    }
}
