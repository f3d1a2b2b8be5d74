using ReworkPro;

namespace BhrCommon
{
    /// <summary>
    /// Settings kept in an INI file of their own under ApplicationData/folder.
    /// </summary>
    internal class IniSettings : LocalSettings
    {
        public IniSettings(string folder, string fileName) : base(folder, fileName)
        {
        }
    }
}
