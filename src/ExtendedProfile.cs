using System.Collections.Generic;

namespace ReworkPro.DBProfiles
{
    /// <summary>
    /// A profile of the local library, stored with its steps in Profiles.db.
    /// </summary>
    public class ExtendedProfile
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
        public List<ExtendedProfileStep> Steps { get; set; } = new List<ExtendedProfileStep>();
    }
}
