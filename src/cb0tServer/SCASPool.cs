/*
 * Holds the fixed array of 20 console sessions, finds a free slot, and sends to or closes every
 * active session.
 */
namespace cb0tServer
{
    /// <summary>
    /// The admin console's 20 session slots.
    /// </summary>
    internal static class SCASPool
    {
        public static SCASObject[] scas_items = new SCASObject[20];

        public static void Broadcast(byte[] data)
        {
            // Only sessions that have logged in receive broadcasts.
            foreach (SCASObject scas in scas_items)
                if (scas != null && scas.IsSet() && scas.logged_in)
                    scas.SendOutboundPacket(data);
        }

        public static int GetNextAvailableSocketId()
        {
            for (int i = 0; i < scas_items.Length; i++)
                if (!scas_items[i].IsSet())
                    return i;

            // -1 means all 20 slots are in use.
            return -1;
        }

        public static void KillSessions()
        {
            foreach (SCASObject scas in scas_items)
                if (scas != null && scas.IsSet())
                    scas.Disconnect();
        }
    }
}
