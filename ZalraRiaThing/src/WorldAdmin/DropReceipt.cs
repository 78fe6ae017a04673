/*
 * Classifies a drop receipt: bad counts or an unknown status lead to Recovery, "ok" continues, and
 * "refused" is a plain refusal only when nothing was removed, either now or before.
 */
namespace ZalraRia.Thing.WorldAdmin
{
    public static class DropReceipt
    {
        public static DropReceiptOutcome Decide(string status, int removed, int approved, int previousRemoved)
        {
            if (removed < 0 || approved < 0 || previousRemoved < 0 || removed > approved ||
                (status != "ok" && status != "refused"))
                return DropReceiptOutcome.Recovery;

            if (status == "ok")
                return DropReceiptOutcome.Continue;

            bool noDrop = previousRemoved <= 0 && removed <= 0;
            return noDrop ? DropReceiptOutcome.Refused : DropReceiptOutcome.Recovery;
        }
    }
}
