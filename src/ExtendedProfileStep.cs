namespace ReworkPro.DBProfiles
{
    /// <summary>
    /// One stored step. It holds no reference to its profile, so a profile list serializes to
    /// JSON without cycles.
    /// </summary>
    public class ExtendedProfileStep
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
        public string Ramp { get; set; } = "";
        public string Dwell { get; set; } = "";
        public string Temperature { get; set; } = "";
        public string? BedTemperature { get; set; }
        public bool WaitForBed { get; set; }
    }
}
