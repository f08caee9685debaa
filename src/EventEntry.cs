namespace VellaNo
{
    class EventEntry
    {
        public string LogName { get; set; }
        public string sourceName { get; set; }
        public string dataPattern { get; set; }

        /// <summary>
        /// Zero means match by source and dataPattern instead of by event ID.
        /// </summary>
        public int EventId { get; set; } = 0;

        /// <summary>
        /// The log name, which the alert subjects show.
        /// </summary>
        public override string ToString()
        {
            return LogName;
        }

    }
}
