using System;
using System.Collections.Generic;
using System.Threading;
using Talvomex.Data.DataApi;
using Talvomex.Infrastructure.EventArg;

namespace Talvomex.Modules.Message
{
    /// <summary>
    /// The user's messages and how many are unread.
    /// </summary>
    public class MessageRepesitory
    {
        private static readonly MessageRepesitory instance = new MessageRepesitory();
        private int unreadAmount;

        private MessageRepesitory()
        {
            CurrentRoomId = -1;
        }

        public static MessageRepesitory GetInstance
        {
            get { return instance; }
        }

        /// <summary>
        /// The room whose messages the message view shows, -1 when it is closed.
        /// </summary>
        public int CurrentRoomId { get; set; }

        public int UnreadAmount
        {
            get { return unreadAmount; }
        }

        /// <summary>
        /// Data is the new unread count; raised when a message arrives (on the notice thread) or all are read.
        /// </summary>
        public event EventHandler<GenericEventArgs<int>> ChangeUnreadMessageAmountHandler;

        /// <summary>
        /// The user's messages, newest first; from then on they count as read.
        /// </summary>
        public List<UserMessage> GetMessages()
        {
            var messages = HttpApi.Post<List<UserMessage>>("messages", null);
            SetUnreadAmount(0);
            return messages;
        }

        internal void OnMessage(UserMessage message)
        {
            Raise(Interlocked.Increment(ref unreadAmount));
        }

        internal void SetUnreadAmount(int amount)
        {
            Interlocked.Exchange(ref unreadAmount, amount);
            Raise(amount);
        }

        private void Raise(int amount)
        {
            var handler = ChangeUnreadMessageAmountHandler;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<int>(amount));
            }
        }
    }

    public class UserMessage
    {
        public int Id { get; set; }

        public int FromUserId { get; set; }

        public string FromNickName { get; set; }

        public string Content { get; set; }

        public DateTime AddTime { get; set; }

        public bool IsRead { get; set; }
    }
}
