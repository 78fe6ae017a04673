/*
 * Holds one escrow row as fixed values: the constructor sets every field once, and get-only
 * properties expose them unchanged.
 */
namespace ZalraRia.Thing.Admin {
    /// <summary>A durable escrow row owned by the loaded host.</summary>
    public sealed class EscrowRecord {
        /// <summary>
        /// Both character names default to empty.
        /// </summary>
        public EscrowRecord(long world, string token, string adminId, string targetId, ItemSlot slot, string payload, string pickup, EscrowState state, string sourceCharacter = "", string receiverCharacter = "") {
            // Arguments are stored as given, with no checks, so a null string passed in stays
            // null.
            World = world; Token = token; AdminId = adminId; TargetId = targetId; Slot = slot;
            Payload = payload; Pickup = pickup; State = state; SourceCharacter = sourceCharacter; ReceiverCharacter = receiverCharacter;
        }
        public long World { get; } public string Token { get; } public string AdminId { get; }
        public string TargetId { get; } public ItemSlot Slot { get; } public string Payload { get; }
        /// <summary>
        /// State is get-only, so moving an escrow to another state takes a new record.
        /// </summary>
        public string Pickup { get; } public EscrowState State { get; }
        public string SourceCharacter { get; } public string ReceiverCharacter { get; }
    }

}
