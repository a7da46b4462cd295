namespace ForeverLauncher
{
    /// <summary>
    /// A line for the step bar, kept as a text key and its arguments so it can be drawn again in
    /// another language.
    /// </summary>
    public sealed class StatusMessage
    {
        public readonly MessageKind Kind;
        public readonly string Key;
        public readonly object[] Args;

        public StatusMessage(MessageKind kind, string key, params object[] args)
        {
            Kind = kind;
            Key = key;
            Args = args;
        }

        public override string ToString() { return Localization.Get(Key, Args); }
    }
}
