using System;
using System.Collections.Generic;
using Fennedor.Services.Models;

namespace Fennedor.Services.Events
{
    /// <summary>
    /// Raised by KeyboardService.UserListChanged with the users the network service reports.
    /// </summary>
    public class UsersChangedEventArgs : EventArgs
    {
        public List<KeyboardUserModel> UserList { get; set; }
    }
}
