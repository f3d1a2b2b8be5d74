namespace IR6500Com.Entities
{
    /// <summary>
    /// A mark in the process graph: a run started, a step started or the run completed.
    /// </summary>
    public class ProcessEvent
    {
        public EventType EventType { get; set; }
        public ProfileStep? ProfileStep { get; set; }
    }
}
