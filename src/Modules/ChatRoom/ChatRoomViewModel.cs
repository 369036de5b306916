using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;

namespace Talvomex.Modules.ChatRoom
{
    /// <summary>
    /// The chat of the room: the messages the backend sends on entering.
    /// </summary>
    public class ChatRoomViewModel : ViewModelBase
    {
        public ChatRoomViewModel()
        {
            ChatMessages = new ObservableCollection<RoomChatInfo>();
        }

        public ObservableCollection<RoomChatInfo> ChatMessages { get; private set; }

        public void AddChatsToCommonRoom(List<RoomChatInfo> chats)
        {
            foreach (RoomChatInfo chat in chats)
            {
                ChatMessages.Add(chat);
            }
        }

        /// <summary>
        /// Handles one chat list, as SidebarInfoViewModel.UpdateUserList handles one user list;
        /// it arrives on the TCP reader thread.
        /// </summary>
        public void OnGetChatList(object sender, GenericEventArgs<List<RoomChatInfo>> e)
        {
            RequestData.GetInstance.ReceivedRoomChatListHandler -= OnGetChatList;
            if (e.Data != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => AddChatsToCommonRoom(e.Data)));
            }
        }
    }
}
