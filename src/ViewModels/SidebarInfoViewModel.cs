/*
 * Keeps the sidebar's audience list and count in step with user join, leave and kick events. The
 * handlers sort incoming users into additions and removals. UpdateItems queues each change on the
 * window's dispatcher at background priority, so AddItem and RemoveItem change Items on the UI
 * thread and adjust AudienceCount there. A send-message command first asks the business layer
 * whether the current user follows the chosen adviser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvomex.Infrastructure.Common;
using System.Net.Sockets;
using Talvomex.Model.Unit;
using System.Threading;
using System.Windows.Threading;
using Talvomex.Views;
using System.Windows.Input;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Model.Unit.sys_ClassLib;
using Talvomex.Modules.User;
using Talvomex.Controls;
using Talvomex.Data.DataApi;
using BLLHandle = Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Log.Log4net;

namespace Talvomex.ViewModels
{
    public class SidebarInfoViewModel : ViewModelBase
    {
        private int audienceCount;        //观众数量

        /// <summary>
        /// The window is kept for its Dispatcher, which UpdateItems needs.
        /// </summary>
        public SidebarInfoViewModel(SidebarInfo window)
        {
            this.Items = new ObservableCollectionEx<EntityUserInfo>();
            this.CurrentWindow = window;
        }

        private SidebarInfo CurrentWindow { get; set; }     //当前窗体

        /// <summary>
        /// 观众数量
        /// </summary>
        public int AudienceCount
        {
            get { return audienceCount; }
            set 
            {
                // A negative value is dropped without notification. For example, decrementing from
                // 0 would try -1 and leave the count at 0.
                if (value < 0)
                    return;

                audienceCount = value;
                OnPropertyChanged("AudienceCount");
            }
        }

        private string title;
        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get 
            {
                // The getter reloads the title from the active room on every read and falls back
                // to empty when no room is active. A value given to the setter is therefore
                // replaced at the next read, and the setter's notification only prompts that
                // re-read.
                title = ActiveRoomInfo.GetInstance.ActiveRoom != null
                    ? ActiveRoomInfo.GetInstance.ActiveRoom.Title
                    : String.Empty;

                return title; 
            
            }
            set 
            { 
                title = value;
                OnPropertyChanged("Title");
            }
        }

        private RelayCommand sendMessageCommand;
        /// <summary>
        /// 发送消息命令
        /// </summary>
        public ICommand SendMessageCommand
        {
            get
            {
                // Created on first read and then reused, so every binding gets the same command
                // instance.
                if (sendMessageCommand == null)
                {
                    sendMessageCommand = new RelayCommand(new Action<object>(OnSendMessage));
                }
                return sendMessageCommand;
            }
        }

        public ObservableCollectionEx<EntityUserInfo> Items { get; set; }

        private void OnSendMessage(object obj)
        {
            EntityUserInfo adviserInfo = obj as EntityUserInfo;
            if (adviserInfo == null)
                return;

            var ownerId = AuthenticationUser.GetInstance.UserId;
            var attentionId = (int)adviserInfo.Account;
            

            sys_RelationReqInfo sys_RelationInfo = new sys_RelationReqInfo()
            {
                OwnerId = ownerId,
                AttentionId = attentionId
            };

            int result;

            // Any failure of the lookup is treated as 0, the "not following" result, so errors
            // show the same message as a missing follow relation.
            try
            {
                result = BLLHandle.sys_UserManager_BLL.get_OwnerId_AttentionIdConfig(sys_RelationInfo);
            }
            catch (Exception)
            {
                result = 0;
            }

            if (result == 0)
            {
                MessageBoxEx.Show("需要先关注后才能发送信息。", "");
                return;
            }
        }

        //更新上、下线用户
        public void UpdateUserList(object sender, UserDataListEventArgs e)
        {
            // The handler detaches itself from RequestData before doing any work, so it handles
            // one user-list event per subscription.
            RequestData.GetInstance.UpdateUserListHandler -= new EventHandler<UserDataListEventArgs>(UpdateUserList);
            OnlineUsers userList = e.UserListData;              //顾问列表
            if (userList == null)
                return;

            IList<EntityUserInfo> onLineList = new List<EntityUserInfo>();
            IList<EntityUserInfo> offLineList = new List<EntityUserInfo>();

            EntityUserInfo itemTemp = null;

            foreach (AudienceUserInfo info in userList.line_users)
            {
                itemTemp = new EntityUserInfo()
                {
                    Headimg = info.headimg,
                    Account = info.account,
                    Nickname = info.nickname,
                    Status = info.status,
                    Identity = info.identity
                };

                // InLive users are queued for adding, GoneOut and Kicked users for removal, and
                // any other status is skipped. For example, a list with one InLive user and one
                // Kicked user yields one add and one delete.
                if (info.status == (int)EnumUserStatus.InLive)
                {
                    onLineList.Add(itemTemp);
                }
                else if (info.status == (int)EnumUserStatus.GoneOut || info.status == (int)EnumUserStatus.Kicked)
                {
                    offLineList.Add(itemTemp);
                }
            }

            // Adds are queued before deletes at the same dispatcher priority, so they run in that
            // order.
            UpdateItems(onLineList, OperationType.Add);
            UpdateItems(offLineList, OperationType.Delete);
        }

        //处理踢人后，删除用户。
        public void OnKickPlayerDataReaded(object sender, RaiseKickPlayerEventArgs e)
        {
            try
            {
                // First throws when no entry has the kicked id, and the empty catch turns that
                // case into doing nothing.
                EntityUserInfo playerInfo = this.Items.First(n => n.Account == e.RaiseKickPlayerData.KickedPlayId);

                IList<EntityUserInfo> list = new List<EntityUserInfo>();
                list.Add(playerInfo);
                UpdateItems(list, OperationType.Delete);
            }
            catch (Exception)
            {
            }
        }

        private void UpdateItems(IEnumerable<EntityUserInfo> list, OperationType operation = OperationType.Add)
        {
            try
            {
                foreach (EntityUserInfo item in list)
                {
                    switch (operation)
                    {
                        // ParameterizedThreadStart serves only as a one-argument delegate type
                        // matching AddItem and RemoveItem. No thread is started, and the item is
                        // passed as the argument.
                        case OperationType.Add:                            CurrentWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ParameterizedThreadStart(AddItem), item);                            break;

                        case OperationType.Delete: 
                            CurrentWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ParameterizedThreadStart(RemoveItem), item);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only errors raised while queuing are caught here; failures inside AddItem or
                // RemoveItem happen later on the dispatcher.
                Log4Net.GetInstance.Logger.Error(ex.Message);
            }            
        }

        private void AddItem(object item)
        {
            EntityUserInfo userInfo = item as EntityUserInfo;

            if (userInfo == null)
                return;

            // Because matching is by Account, a returning user updates the existing entry instead
            // of adding a duplicate, and the count stays the same.
            var tempInfo = Items.FirstOrDefault(n => n.Account == userInfo.Account);

            //如果是重新登录，那么修改状态。
            if (tempInfo != null)
            {
                tempInfo.Nickname = userInfo.Nickname;
                tempInfo.Status = userInfo.Status;
            }
            else
            {
                Items.Add(userInfo);
                AudienceCount += 1;
            }

            
        }

        private void RemoveItem(object item)
        {
            EntityUserInfo userInfo = item as EntityUserInfo;

            if (userInfo == null)
                return;

            var tempInfo = Items.FirstOrDefault(n => n.Account == userInfo.Account);

            if (tempInfo != null)
            {
                // The count drops only when the account was actually in the list, so a delete for
                // an unknown account changes nothing.
                Items.Remove(tempInfo);
                AudienceCount -= 1;
            }
        }

        enum OperationType
        {
            Add,
            Delete
        }
    }
}
