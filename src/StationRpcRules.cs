/*
 * Decision rules for the station RPC and rune operations, written over plain values so each can be
 * checked without game objects. They cover protocol trust, three named operations encoded as
 * pipe-separated text, peer and ownership tests, station reach from replicated positions, and
 * acceptance of replies by id, sender and age.
 */
using CyriBex.Core;

namespace CyriBex.Equipment
{
    /// <summary>Sent as an int; Unverified is the fallback.</summary>
    public enum StationVerification { Unverified, Approved, OutOfReach }

    public static class StationRpcRules
    {
        /// <summary>
        /// Passed to RoutedSenderRules for route naming and trust, so peers on a different protocol
        /// number do not match.
        /// </summary>
        public const int Protocol = 1;
        public const string Etch = "etch";
        public const string Carve = "carve";
        public const string Fuse = "fuse";
        /// <summary>
        /// Slack added to the reach limit for small differences in replicated positions.
        /// </summary>
        public const float ReplicatedPositionTolerance = 0.25f;
        /// <summary>
        /// Seconds a request waits for its reply; it both unblocks new requests and rejects later
        /// replies.
        /// </summary>
        public const float StationCheckTimeout = 10f;
        public static bool Trusted(bool isServer, int vouched) => RoutedSenderRules.Trusted(isServer, vouched, Protocol);
        /// <summary>
        /// Returns null for an unknown op, a pipe inside either part, or more than 600 characters
        /// in total, so decoding always finds three fields. For example, etch with "a" and null
        /// gives "etch|a|".
        /// </summary>
        public static string EncodeOp(string op, string first, string second)
        {
            first = first ?? ""; second = second ?? "";
            if (!IsOp(op) || first.IndexOf('|') >= 0 || second.IndexOf('|') >= 0
                || op.Length + first.Length + second.Length > 600) return null;
            return op + "|" + first + "|" + second;
        }
        /// <summary>
        /// Needs exactly two pipes and a known op. Empty fields are allowed, so "carve||" decodes,
        /// while "carve|a|b|c" and "Etch|a|b" fail.
        /// </summary>
        public static bool TryDecodeOp(string text, out string op,
            out string first, out string second)
        {
            op = first = second = null; if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split('|'); if (parts.Length != 3 || !IsOp(parts[0])) return false;
            op = parts[0]; first = parts[1]; second = parts[2]; return true;
        }
        /// <summary>
        /// The decoded parts are discarded; only the result of decoding matters.
        /// </summary>
        public static bool OpAllowed(bool runesEnabled, string text)
        {
            string op, first, second; return runesEnabled && TryDecodeOp(text, out op, out first, out second);
        }
        private static bool IsOp(string op) { return op == Etch || op == Carve || op == Fuse; }
        /// <summary>
        /// A null current instance never needs registration; any other instance does unless it is
        /// the same object already registered.
        /// </summary>
        public static bool NeedsRegistration(object current, object registered)
        {
            return current != null && !ReferenceEquals(current, registered);
        }
        /// <summary>
        /// Returns 0 when RoutedSenderRules rejects the claim, and callers treat 0 as "drop".
        /// </summary>
        public static long ServedPeer(long claimed, long arrival)
        {
            if (!RoutedSenderRules.ArrivedFrom(claimed, arrival)) return 0;
            return arrival;
        }
        /// <summary>
        /// A sender of 0 never counts as an owner, even against an owner of 0.
        /// </summary>
        public static bool SenderOwnsPlayer(long sender, long owner, bool connectedCharacter)
        {
            return sender != 0 && sender == owner && connectedCharacter;
        }
        /// <summary>
        /// A local character that is not networked passes; a networked one also needs a valid view
        /// it owns.
        /// </summary>
        public static bool OwnerOnly(bool localCharacter, bool networked, bool viewValid, bool viewOwner)
        {
            return localCharacter && (!networked || (viewValid && viewOwner));
        }
        public static bool StationAllowed(bool alive, bool usable, bool inRange)
        {
            return alive && usable && inRange;
        }
        /// <summary>
        /// Any failed precondition, NaN included, gives Unverified, never OutOfReach. For example,
        /// use distance 3 with multiplier 1.5 gives a limit of 4.75, so distance 4.7 is Approved
        /// and 5 is OutOfReach.
        /// </summary>
        public static StationVerification VerifyReplicatedStation(long sender,
            long owner, bool playerPrefab,
            bool dead, bool stationExists, float? useDistance, float multiplier, float distance)
        {
            if (!SenderOwnsPlayer(sender, owner, playerPrefab) || dead || !stationExists
                || !useDistance.HasValue || !(useDistance.Value > 0)
                || !(multiplier >= 1) || !(distance >= 0) || float.IsInfinity(distance))
                return StationVerification.Unverified;
            float limit = useDistance.Value * multiplier + ReplicatedPositionTolerance;
            if (float.IsInfinity(limit))
                return StationVerification.Unverified;
            return distance <= limit ? StationVerification.Approved : StationVerification.OutOfReach;
        }
        /// <summary>
        /// The counters must match, and age must lie between 0 and StationCheckTimeout inclusive.
        /// </summary>
        public static bool AcceptStationCheck(bool samePeer, bool sameStation, bool pending,
            int request, int reply, float age)
        {
            return samePeer && sameStation && pending && request == reply
                && age >= 0 && age <= StationCheckTimeout;
        }
        /// <summary>
        /// A null or empty expected id means nothing is pending and rejects every reply. A server
        /// id of 0 means there is no server peer.
        /// </summary>
        public static bool AcceptReply(bool trusted, long sender, long server,
            string expected, string received, float age, bool sameItem)
        {
            return trusted && server != 0 && sender == server && !string.IsNullOrEmpty(expected)
                && expected == received && age >= 0 && age <= StationCheckTimeout && sameItem;
        }
    }
}
