/*
 * Records whether a user is signed in and who, and hands that to listeners through LogonEventArgs;
 * a default instance has IsLogon false and no user.
 */
using System;
using SeldeBex.Metadata;

namespace WeiboPopup.Classes
{
    public class LogonState
    {
        public bool IsLogon { get; set; }
        public UserMetadata User { get; set; }
    }

    public class LogonEventArgs : EventArgs
    {
        public LogonEventArgs(LogonState state)
        {
            State = state;
        }

        public LogonState State { get; }
    }
}
