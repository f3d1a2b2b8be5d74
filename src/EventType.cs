namespace IR6500Com.Entities
{
    public enum EventType
    {
        /// <summary>
        /// Members take the values 0, 1 and 2 in order, so inserting one renumbers those after it.
        /// </summary>
        EVENT_PROCESS_STARTED,
        EVENT_STEP_STARTED,
        EVENT_PROCESS_COMPLETED
    }
}
