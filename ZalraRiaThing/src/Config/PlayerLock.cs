namespace ZalraRia.Thing.Config
{
    // One setting on one player's screen: locked to the server's text, or the player's own.
    public readonly struct PlayerLock
    {
        public PlayerLock(bool locked, string serverText)
        {
            Locked = locked;
            // The server text is dropped when not locked, so an unlocked PlayerLock always has a
            // null ServerText.
            ServerText = locked ? serverText : null;
        }

        public bool Locked { get; }

        // The server's value; null when not locked.
        public string ServerText { get; }


        public override string ToString()
        {
            return Locked ? "Locked (" + ServerText + ")" : "Own";
        }
    }
}
