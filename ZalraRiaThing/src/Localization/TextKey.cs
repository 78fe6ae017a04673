namespace ZalraRia.Thing.Localization
{
    // One editable string the server can send a player, with the number of format arguments the code supplies with it.
    public readonly struct TextKey
    {
        /// <summary>
        /// Arguments is the number of format arguments the code supplies with this key.
        /// </summary>
        public TextKey(string key, int arguments) { Key = key; Arguments = arguments; }
        public string Key { get; }
        public int Arguments { get; }
    }
}
