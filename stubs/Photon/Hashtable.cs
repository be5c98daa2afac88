// Stand-in for ExitGames.Client.Photon: the property hashtable and the event and send types.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable
    {
        // A missing key reads as null rather than throwing.
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        // Writes the given keys into this table (a null value removes its key) and returns a copy of them.
        internal Hashtable Merge(Hashtable changes)
        {
            var copy = new Hashtable();
            foreach (KeyValuePair<object, object> change in changes)
            {
                copy[change.Key] = change.Value;
                if (change.Value == null)
                {
                    Remove(change.Key);
                }
                else
                {
                    this[change.Key] = change.Value;
                }
            }
            return copy;
        }
    }

    public partial struct SendOptions
    {
        // Events are delivered at once, so the options carry nothing.
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public partial class EventData
    {
        public byte Code;
        public object CustomData { get; internal set; }
        public int Sender { get; internal set; }
    }
}
