using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.User;

namespace Talvomex.Views
{
    /// <summary>
    /// Lists the pending invitations to lecture in other rooms; each is accepted or refused.
    /// </summary>
    public partial class InviteMeRoomsWindow : Window
    {
        private readonly ObservableCollection<InviteMeRoomInfo> invitations;

        public InviteMeRoomsWindow(IEnumerable<InviteMeRoomInfo> inviteMeRoomList)
        {
            InitializeComponent();
            // A copy, so the invitations the top bar adds to its own list are added here only
            // through AddNewInviteToList.
            invitations = new ObservableCollection<InviteMeRoomInfo>(inviteMeRoomList);
            InviteListBox.ItemsSource = invitations;
        }

        /// <summary>
        /// Raised with the room once an invitation is accepted.
        /// </summary>
        public event EventHandler<GenericEventArgs<LiveRoomInfo>> AcceptedInviteRoomHandler;

        /// <summary>
        /// Raised with the RoomId of each invitation accepted or refused.
        /// </summary>
        public event EventHandler<GenericEventArgs<int>> ManageInviteHandler;

        public event EventHandler CloseWindowHandler;

        public void AddNewInviteToList(InviteMeRoomInfo info)
        {
            invitations.Add(info);
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            var info = (InviteMeRoomInfo)((Button)sender).Tag;
            LiveRoomInfo room;
            try
            {
                room = BroadcastRoomApi.AcceptInvitation(info.RoomId);
            }
            catch (Exception ex)
            {
                ShowError("接受邀请时，发生错误：" + ex.Message);
                return;
            }
            var handler = AcceptedInviteRoomHandler;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<LiveRoomInfo>(room));
            }
            Managed(info);
        }

        private void RefuseButton_Click(object sender, RoutedEventArgs e)
        {
            var info = (InviteMeRoomInfo)((Button)sender).Tag;
            try
            {
                BroadcastRoomApi.RefuseInvitation(info.RoomId);
            }
            catch (Exception ex)
            {
                ShowError("拒绝邀请时，发生错误：" + ex.Message);
                return;
            }
            Managed(info);
        }

        /// <summary>
        /// Takes an answered invitation off the list and tells the owner.
        /// </summary>
        private void Managed(InviteMeRoomInfo info)
        {
            invitations.Remove(info);
            var handler = ManageInviteHandler;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<int>(info.RoomId));
            }
        }

        private void ShowError(string message)
        {
            Log4Net.GetInstance.Logger.Error(message);
            MessageBoxEx.Show(message, "");
        }

        private void InviteMeRoomsWindow_OnClosed(object sender, EventArgs e)
        {
            var handler = CloseWindowHandler;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
