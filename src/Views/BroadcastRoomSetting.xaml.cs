/*
 * Fills the form from the given settings object, validates the edits and writes them back into
 * that same object, then saves it through a blocking call on the UI thread. The window closes only
 * after a successful save. On close it reports isSaved to NotifySettingResult, so closing without
 * saving reports false.
 */
using System;
using System.Windows;
using Talvomex.Controls;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;

namespace Talvomex.Views
{
    /// <summary>
    /// Edits the own room's title, password, icon and notice and saves them through
    /// BroadcastRoomApi.SetRoom.
    /// </summary>
    public partial class BroadcastRoomSetting : Window
    {
        private readonly AnalystRoomSettingInfo settingInfo;
        /// <summary>
        /// Holds the result of the last SetRoom call that returned. An exception from SetRoom
        /// leaves it unchanged.
        /// </summary>
        private bool isSaved;

        public BroadcastRoomSetting(AnalystRoomSettingInfo settingInfo)
        {
            InitializeComponent();
            this.settingInfo = settingInfo;
            TitleTextBox.Text = settingInfo.Title;
            PasswordCheckBox.IsChecked = settingInfo.HasPassword;
            PasswordTextBox.Text = settingInfo.Password;
            IconTextBox.Text = settingInfo.OrginalRoomIco;
            NoticeTextBox.Text = settingInfo.Notice;
        }

        /// <summary>
        /// Raised once, when the window closes: true when the settings were saved.
        /// </summary>
        public event EventHandler<GenericEventArgs<bool>> NotifySettingResult;

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var title = TitleTextBox.Text.Trim();
            var hasPassword = PasswordCheckBox.IsChecked == true;
            var password = PasswordTextBox.Text.Trim();
            // Title and password are trimmed before these checks, so whitespace alone counts as
            // empty.
            if (string.IsNullOrEmpty(title))
            {
                MessageBoxEx.Show("直播间标题不能为空。", "");
                return;
            }
            if (hasPassword && string.IsNullOrEmpty(password))
            {
                MessageBoxEx.Show("请输入直播间密码。", "");
                return;
            }
            // settingInfo is changed before the save, so a failed save still leaves these fields
            // edited.
            settingInfo.Title = title;
            settingInfo.HasPassword = hasPassword;
            // Turning the password off clears it.
            settingInfo.Password = hasPassword ? password : string.Empty;
            // A new address serves as both the original icon and its thumbnail.
            var icon = IconTextBox.Text.Trim();
            // A null original icon compares as empty, so an empty box with no stored icon leaves
            // both icon fields untouched.
            if (icon != (settingInfo.OrginalRoomIco ?? string.Empty))
            {
                settingInfo.OrginalRoomIco = settingInfo.ThumbnailRoomIco = icon;
            }
            settingInfo.Notice = NoticeTextBox.Text.Trim();
            try
            {
                isSaved = BroadcastRoomApi.SetRoom(settingInfo);
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("设置直播间失败：" + ex.Message);
                MessageBoxEx.Show("设置直播间失败：" + ex.Message, "");
                return;
            }
            if (isSaved)
            {
                Close();
            }
            else
            {
                // A false result keeps the window open with the edits, so the user can try again.
                MessageBoxEx.Show("设置直播间失败，请重新尝试。", "");
            }
        }

        private void BroadcastRoomSetting_OnClosed(object sender, EventArgs e)
        {
            var handler = NotifySettingResult;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<bool>(isSaved));
            }
        }
    }
}
