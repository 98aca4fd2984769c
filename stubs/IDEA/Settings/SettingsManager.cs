// Stand-in for the IDEA test framework's settings manager: the host fills it.
using IDEA.Settings.Models;

namespace IDEA.Settings.Manager
{
    public class SettingsManager
    {
        public static SettingsManager Instance { get; } = new();

        public Dictionary<string, CLIsettings> CliSettingsDic { get; } = new();
    }
}
