/*
 * Widget contracts for a login view, which holds a company list and exposes a user, and a user
 * info view.
 */
using Swaf.Gui;
using Swaf.BizObj;


namespace UserLogin.Gui
{
    /// <summary>
    /// Handler type that receives a single string message.
    /// </summary>
    public delegate void UserLoginBPHandler(string msg);

    public interface IUserLoginDisplay : IWidget
    {
        IBizObjList Companies { get; set; }
        IBizObj User { get;  }
        bool Visible { get; set; }                     
    }

    public interface IUserInfoDisplay : IWidget
    {
        /// <summary>
        /// Write-only here, unlike IUserLoginDisplay.User, which can only be read.
        /// </summary>
        IBizObj User { set; }
        bool Visible { get; set; }             
    }
}
