// Stand-in for Photon PUN: the stream an observed component writes its state to or reads it from.
using System.Collections.Generic;

namespace Photon.Pun
{
    public partial class PhotonStream
    {
        private readonly Queue<object> values;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            values = new Queue<object>(incomingData ?? new object[0]);
        }

        public bool IsWriting { get; }

        public void SendNext(object obj)
        {
            values.Enqueue(obj);
        }

        public object ReceiveNext()
        {
            return values.Dequeue();
        }

        public object[] ToArray()
        {
            return values.ToArray();
        }
    }
}
