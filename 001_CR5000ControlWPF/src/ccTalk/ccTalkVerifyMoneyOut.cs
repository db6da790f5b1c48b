namespace ccTalk
{
    /// <summary>
    /// The reply to verify money out (header 124).
    /// </summary>
    public class ccTalkVerifyMoneyOut
    {
        public ccTalkVerifyMoneyOut() { }

        public ccTalkVerifyMoneyOut(byte[] reply) { }
    }
}
