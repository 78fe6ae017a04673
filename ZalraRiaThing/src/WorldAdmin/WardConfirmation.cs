namespace ZalraRia.Thing.WorldAdmin
{
    // The server protocol carries no status generation; bind a panel snapshot to
    // its requesting session and native character id instead. A confirmation
    // expires MaxAgeSeconds after its request started.
    public sealed class WardConfirmation
    {
        public const double MaxAgeSeconds = 75;

        /// <summary>
        /// A generation of -1 and an empty character mean nothing is confirmed, and Allows checks
        /// the character length first.
        /// </summary>
        long generation = -1; string character = ""; double started, expires;

        public void Confirm(long session, string nativeCharacter, double requestStarted)
        {
            // Bad input clears any earlier confirmation instead of keeping it.
            if (session < 0 || string.IsNullOrEmpty(nativeCharacter) ||
                double.IsNaN(requestStarted) || double.IsInfinity(requestStarted) || requestStarted < 0)
            {
                Clear(); return;
            }
            generation = session; character = nativeCharacter; started = requestStarted;
            expires = requestStarted + MaxAgeSeconds;
        }

        public bool Allows(long session, string nativeCharacter, double now)
        {
            // The window is half-open: [started, started+75). A NaN or infinite now never allows.
            return character.Length > 0 && generation == session && character == nativeCharacter &&
                !double.IsNaN(now) && !double.IsInfinity(now) && now >= started && now < expires;
        }

        /// <summary>
        /// started is left as it was; an empty character already blocks Allows.
        /// </summary>
        public void Clear() { generation = -1; character = ""; expires = 0; }
    }

    // A Confirmed time starts the next 60 s period, and Request() asks for an
    // early refresh.
    public sealed class WardStatusSchedule
    {
        public const double RefreshSeconds = 60;
        double next = double.PositiveInfinity; bool requested;

        public void Confirmed(double requestStarted)
        {
            // A non-finite start stops periodic refreshes until another confirmation arrives; an
            // explicit Request still triggers one.
            next = double.IsNaN(requestStarted) || double.IsInfinity(requestStarted) ?
                double.PositiveInfinity : requestStarted + RefreshSeconds;
        }

        public void Request() { requested = true; }

        public bool Due(bool wanted, double now)
        {
            // Nothing is due while the view is unwanted, and a pending request stays pending.
            return wanted && (requested || now >= next);
        }

        // A sent request must later be confirmed before another is emitted.
        public void Sent() { requested = false; next = double.PositiveInfinity; }

        public void Clear() { requested = false; next = double.PositiveInfinity; }
    }
}
