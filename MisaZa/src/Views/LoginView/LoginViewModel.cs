/*
 * Drives sign-in through the Cutwise agent client. The client's OnLoginResult callback stores
 * UserInfo on the UI thread. A user counts as logged in only when UserInfo is non-null with an Id
 * of zero or more, which sets LoggedIn and NotLoggedIn and closes the login dialog. An invalid
 * result reopens the login prompt, and loginSend_ lets that prompt tell a first attempt from a
 * retry. Logout clears the flag before asking the client to sign out.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CutwiseAgentClient;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MisaZa.Commands;
using MisaZa.Services;
using MisaZa.Utils;
using MahApps.Metro.Controls.Dialogs;
using CutwiseAgentCommon.Models;
using MisaZa.Interactions;
using System.Windows.Threading;
using static System.Net.WebRequestMethods;
using DynamicData.Binding;

namespace MisaZa.Views.LoginView
{
    public class LoginViewModel : AbstractNotifyPropertyChanged
    {        
        private ICutwiseAgentClient _cutwiseAgentClient;

        private readonly IAgentConfig _agentConfig;
        
        [Reactive]
        public CutwiseUserInfo UserInfo { get; set; }

        [Reactive]
        public string UserInfoURL { get; set; }
        
        [Reactive]
        public bool LoggedIn { get; set; }

        [Reactive]
        public bool NotLoggedIn { get; set; }

        /// <summary>
        /// Login command
        /// </summary>
        private ICommand loginCommand;
        public ICommand LoginCommand
        {
            get => loginCommand; 
            set => SetAndRaise(ref loginCommand, value);   
        }

        /// <summary>
        /// Logout command
        /// </summary>
        private ICommand logoutCommand;
        public ICommand LogoutCommand
        {
            get => logoutCommand;
            set => SetAndRaise(ref logoutCommand, value);
        }

        private ICommand userHyperLinkCommand;
        public ICommand UserHyperLinkCommand 
        {
            get => userHyperLinkCommand;
            set => SetAndRaise(ref userHyperLinkCommand, value);
        }

        public LoginViewModel(ICutwiseAgentClient cutwiseAgentClient, IAgentConfig agentConfig)
        {
            _agentConfig = agentConfig;
            _cutwiseAgentClient = cutwiseAgentClient;
            _cutwiseAgentClient.OnLoginResult += OnLoginResult;
            LoginCommand = new RelayCommandAsync(() => OnLogin());
            LogoutCommand = new RelayCommandAsync(OnLogout);

            // Recomputed on every config emission: an endpoint base B gives B/profile, which
            // UserHyperLinkCommand opens.
            _agentConfig.Config.Select(config => config.EndPointBase + "/profile")
                .ObserveOnDispatcher()
                .Subscribe(url => UserInfoURL = url);

            this.WhenAnyValue(vm => vm.UserInfo)
                .Select(ui => ui != null && ui.Id >= 0)
                .BindTo(this, vm => vm.LoggedIn);

            // Exact complement of LoggedIn: a null user or a negative Id, such as -1, counts as
            // logged out.
            this.WhenAnyValue(vm => vm.UserInfo)
                .Select(ui => ui == null || ui.Id < 0)
                .BindTo(this, vm => vm.NotLoggedIn);

            this.WhenAnyValue(vm => vm.UserInfo)
                .Where(ui => ui != null && ui.Id >= 0)
                    .Subscribe(ui =>
                        CommonInteractions.CloseLoginDialog.Handle(Unit.Default).Subscribe()
                    );

            UserHyperLinkCommand = new RelayCommand(o =>
            {
                ShellUtils.OpenLink(UserInfoURL);
            });

        }

         private void OnLoginResult(CutwiseUserInfo userInfo)
         {
             Application.Current.Dispatcher.Invoke(() =>
             {
                 // Assigned before the check, so a valid user updates the bindings and closes the
                 // login dialog through the UserInfo subscriptions.
                 UserInfo = userInfo;
                 if (userInfo == null || userInfo.Id < 0)
                 {
                     // A null or negative-Id result reopens the prompt, and because loginSend_ is
                     // already true, the prompt reads as a retry.
                     OnLogin();
                 }
             });
         }

         private async Task OnLogout()
         {
             // Cleared so the next prompt shows the plain message instead of the
             // incorrect-password text.
             loginSend_ = false;
             await _cutwiseAgentClient.Logout();
         }

        /// <summary>
        /// True once credentials have been sent since construction or the last logout.
        /// </summary>
        private bool loginSend_ = false;
        private async Task OnLogin()
        {
            string msg = "Enter username and password";
            // For example, after a failed send with Error "timeout" the message gains both
            // prefixes, while with Error "invalid_grant" or no error it gains only the
            // incorrect-password line.
            if (loginSend_)
            {
                msg = "Incorrect password!\n" + msg;
                if (UserInfo != null && !string.IsNullOrEmpty(UserInfo.Error) && UserInfo.Error != "invalid_grant")
                    msg = "Cutwise server connection error!\n" + msg;
            }
            var res = await DialogCoordinator.Instance.ShowLoginAsync(this, "Cutwise Login", msg,
                new LoginDialogSettings {NegativeButtonVisibility = Visibility.Visible });

            // A null result ends the attempt without sending a request or changing the flag.
            if (res == null)
                return;

            // Set before awaiting Login, so a result that arrives during the call is treated as a
            // retry.
            loginSend_ = true;
            var ok = await _cutwiseAgentClient.Login(res.Username, res.Password);
            // A false return is taken to mean the agent service is not running, and the whole
            // application shuts down.
            if (!ok)
            {
                await DialogCoordinator.Instance.ShowMessageAsync(this, "Error!", "Cutwise Agent service is not running!");
                Application.Current.Shutdown();
            }
        }
    }
}
