namespace ZalraRia.Thing.Communication
{
    /// <summary>
    /// What one edit request asks of the message-of-the-day file.
    /// Parsing only, so the bot, the game, and their tests share one reading of the verb; what to greet
    /// players with and writing the file stay with the host.
    /// </summary>
    public sealed class MessageEditRequest
    {
        /// <summary>
        /// Missing parts default to empty text and zero; Index and Minutes are 0 unless the action
        /// sets them.
        /// </summary>
        internal MessageEditRequest(string verb, string action, string version = "", int index = 0,
            int minutes = 0, string text = "")
        {
            Verb = verb;
            Action = action;
            Version = version;
            Index = index;
            Minutes = minutes;
            Text = text;
        }

        /// <summary>The command that carried the request.</summary>
        public string Verb { get; }

        /// <summary>The action the request asks for, such as <c>get</c> or <c>list</c>.</summary>
        public string Action { get; }

        /// <summary>The version token the caller read before the edit.</summary>
        public string Version { get; }

        /// <summary>The entry an announcement action addresses, starting at 0.</summary>
        public int Index { get; }

        /// <summary>The new repeat time an announcement edit sets.</summary>
        public int Minutes { get; }

        /// <summary>The message text, for the actions that bring one.</summary>
        public string Text { get; }

        /// <summary>True when the action changes something: <c>get</c> and <c>list</c> only read.</summary>
        public bool Writes => Action != "get" && Action != "list";
    }
}
