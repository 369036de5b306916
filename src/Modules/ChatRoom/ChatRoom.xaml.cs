using System.Windows.Controls;

namespace Talvomex.Modules.ChatRoom
{
    /// <summary>
    /// The chat list of the room.
    /// </summary>
    public partial class ChatRoom : UserControl
    {
        public ChatRoom()
        {
            InitializeComponent();
            DataContext = new ChatRoomViewModel();
        }
    }
}
