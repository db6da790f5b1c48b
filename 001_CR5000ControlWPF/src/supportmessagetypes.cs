namespace CR5000ControlWPF
{
    /// <summary>
    /// Kinds of interactive status message (one digit after the "IX:" prefix)
    /// </summary>
    public enum interactiveMessageType
    {
        HIDE = 0,
        SHOWWITHOUTBUTTON = 1,
        SHOWWITHBUTTON = 2,
        NONE = 3,
        /// <summary>
        /// Values must stay between 0 and 9, since each kind is sent as one digit after its prefix.
        /// </summary>
        SUMMARY = 4
    }

    /// <summary>
    /// Kinds of transaction status message (one digit after the "TX:" prefix)
    /// </summary>
    public enum transactionMessageType
    {
        HIDE = 0,
        SHOW = 1,
        UPDATE = 2
    }

    /// <summary>
    /// Result of one task of a script
    /// </summary>
    public enum scriptTaskResult
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting a member shifts every later value.
        /// </summary>
        pass,
        fail,
        not_applicable,
        cancel
    }
}
