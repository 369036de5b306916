/*
 * Wraps one LiveRoomInfo as an event payload that handlers can read but not reassign.
 */
using System;

using Talvomex.Modules.User;

namespace Talvomex.ViewModels
{
    public class LiveRoomInfoEventArgs : EventArgs
    {
        public LiveRoomInfoEventArgs(LiveRoomInfo data)
        {
            this.Data = data;
        }

        public LiveRoomInfo Data { get; private set; }
    }
}
