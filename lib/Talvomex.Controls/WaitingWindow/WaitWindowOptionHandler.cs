using System;
using Talvomex.Infrastructure.EventArg;

namespace Talvomex.Controls.WaitingWindow
{
    /// <summary>
    /// Carries status notices from any thread to the open waiting window.
    /// </summary>
    public class WaitWindowOptionHandler
    {
        private static readonly WaitWindowOptionHandler instance = new WaitWindowOptionHandler();

        public static WaitWindowOptionHandler GetInstance
        {
            get { return instance; }
        }

        /// <summary>
        /// Data1 is the status, Data2 the text to show.
        /// </summary>
        public event EventHandler<GenericEventArgs<WaitingStatus, string>> OptionStatusHandler;

        public void OnOptionStatusHandler(GenericEventArgs<WaitingStatus, string> e)
        {
            var handler = OptionStatusHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
