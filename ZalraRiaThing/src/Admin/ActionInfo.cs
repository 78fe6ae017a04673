namespace ZalraRia.Thing.Admin
{
    /// <summary>One action's catalogue entry.</summary>
    public sealed class ActionInfo
    {
        /// <summary>
        /// Instances are built only inside this assembly, so the catalogue holds every entry.
        /// </summary>
        internal ActionInfo(ThingAction action, string verb, AdminPage page,
            bool targetsOthers, bool destructive, bool overlapsAdminTool, bool needsDelve,
            ActionGate gate)
        {
            Action = action;
            Verb = verb;
            Page = page;
            TargetsOthers = targetsOthers;
            Destructive = destructive;
            OverlapsAdminTool = overlapsAdminTool;
            NeedsDelve = needsDelve;
            Gate = gate;
        }

        public ThingAction Action { get; }
        public string Verb { get; }
        public AdminPage Page { get; }
        /// <summary>Operates on somebody other than the caller.</summary>
        public bool TargetsOthers { get; }
        public bool Destructive { get; }
        /// <summary>The vanilla AdminTool already offers this with a panel button.</summary>
        public bool OverlapsAdminTool { get; }
        public bool NeedsDelve { get; }
        public ActionGate Gate { get; }
    }
}
