// Stand-in for the REPOLib mod: its valuables module, which registers a valuable with its level presets.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        public static readonly Dictionary<ValuableObject, List<string>> Registered = new Dictionary<ValuableObject, List<string>>();

        public static void RegisterValuable(ValuableObject valuableObject, List<string> presets)
        {
            Registered[valuableObject] = presets;
        }
    }
}
