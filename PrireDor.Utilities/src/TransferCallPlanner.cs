using System.Collections.Generic;

namespace PrireDor.Utilities
{
    /// <summary>
    /// Pure call-id resolution: given the current connections for a phone,
    /// pick the call_id matching the destination the SMS was transferred to.
    /// Returns null if no match is found.
    /// </summary>
    public static class TransferCallPlanner
    {
        /// <param name="ext">the destination extension/phone number the SMS
        /// was transferred to.</param>
        public static int? ResolveTransferCallId(
            IEnumerable<ConnectionInfo> connections,
            string ext)
        {
            // A null connection list is treated like an empty one: no match.
            if (connections == null) return null;
            foreach (var c in connections)
            {
                // The first connection whose line, outside party or inside party equals ext wins,
                // so with several matches the enumeration order decides; the comparison is ordinal
                // and case-sensitive.
                if (c.DnNumber == ext
                    || c.ExternalParty == ext
                    || c.InternalPartyNumber == ext)
                    return c.CallId;
            }
            return null;
        }

        public readonly record struct ConnectionInfo(
            int CallId, string? DnNumber, string? ExternalParty, string? InternalPartyNumber);
    }
}
