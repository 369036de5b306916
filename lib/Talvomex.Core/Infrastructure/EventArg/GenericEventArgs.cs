/*
 * Event arguments that carry one or two typed values. The values are set in the constructor and
 * only read afterwards.
 */
using System;

namespace Talvomex.Infrastructure.EventArg
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }

    /// <summary>
    /// Data1 and Data2 keep the order they are given to the constructor.
    /// </summary>
    public class GenericEventArgs<T1, T2> : EventArgs
    {
        public GenericEventArgs(T1 data1, T2 data2)
        {
            Data1 = data1;
            Data2 = data2;
        }

        public T1 Data1 { get; private set; }

        public T2 Data2 { get; private set; }
    }
}
