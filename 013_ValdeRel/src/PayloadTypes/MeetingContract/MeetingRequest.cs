namespace ValdeRel.PayloadTypes.MeetingContract
{
    /// <summary>
    /// Payload of StartMeeting / LogOnMeeting: the meeting to join and how.
    /// </summary>
    public class MeetingRequest
    {
        public string MeetingNo { get; set; }
        public string MeetingPass { get; set; }
        public string MeetingNick { get; set; }
        public int AudioFlag { get; set; }
        public int VideoFlag { get; set; }
    }
}
