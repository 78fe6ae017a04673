/*
 * Decides whether a setting may be changed in this session: BlockReason.None when allowed,
 * otherwise the reason it is blocked.
 */
namespace ZalraRia.Thing.Config
{
    public static class SettingAccess
    {
        public static BlockReason Decide(SettingScope scope, SessionFacts facts)
        {
            if (facts.IsAuthority || scope == SettingScope.Local)
            {
                return BlockReason.None;
            }

            // Only remote clients on non-Local settings reach here, and admins pass only for
            // server kinds not named above.
            switch (facts.Server)
            {
                case ServerKind.Unknown: return BlockReason.AuthorityPending;
                case ServerKind.Vanilla: return BlockReason.VanillaServer;
                case ServerKind.CrucibleWithoutThing: return BlockReason.ProductDisabled;
                default: return facts.Admin ? BlockReason.None : BlockReason.SetByServer;
            }
        }
    }
}
