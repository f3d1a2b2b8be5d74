using IR6500Com.Entities;
using System.Collections.Generic;

namespace Community
{
    /// <summary>
    /// A profile shared on the community server.
    /// </summary>
    public class RemoteProfile
    {
        public string Name { get; set; } = "";
        public List<ProfileStep> Steps { get; set; } = new List<ProfileStep>();

        /// <summary>
        /// The community list view shows an item by its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
