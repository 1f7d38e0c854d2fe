// Stand-in for UnityEngine.Display. The connected displays come from the environment variable
// VELRENO_DISPLAYS: a count ("2": two 1920x1080 displays) or sizes ("1920x1080,1280x720"). The first
// is the main screen; unset means one display. Reconfigure stands in for plugging and unplugging.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Display
    {
        static Display[] sDisplays;

        // Raised after Reconfigure changes the list, as the OS notifies a display change.
        internal static event Action EventDisplaysChanged;

        public int systemWidth { get; private set; }
        public int systemHeight { get; private set; }
        public int renderingWidth { get; private set; }
        public int renderingHeight { get; private set; }
        public bool active { get; private set; }

        public static Display[] displays
        {
            get
            {
                if (sDisplays == null) Reconfigure(Environment.GetEnvironmentVariable("VELRENO_DISPLAYS"));
                return sDisplays;
            }
        }
        public static Display main { get { return displays[0]; } }

        public void Activate() { active = true; }

        // Sets the connected displays from a spec as in VELRENO_DISPLAYS. Displays that stay keep
        // their objects and active state, as Unity's list does.
        public static void Reconfigure(string theSpec)
        {
            var aSizes = new List<(int, int)>();
            theSpec = (theSpec ?? "").Trim();
            if (int.TryParse(theSpec, out int aCount))
            {
                for (int i = 0; i < Math.Max(1, aCount); i++) aSizes.Add((1920, 1080));
            }
            else
            {
                foreach (string aPart in theSpec.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] aWh = aPart.Trim().ToLowerInvariant().Split('x');
                    if (aWh.Length == 2 && int.TryParse(aWh[0], out int w) && int.TryParse(aWh[1], out int h)) aSizes.Add((w, h));
                }
                if (aSizes.Count == 0) aSizes.Add((1920, 1080));
            }

            Display[] aOld = sDisplays ?? Array.Empty<Display>();
            var aNew = new Display[aSizes.Count];
            for (int i = 0; i < aNew.Length; i++)
            {
                (int w, int h) = aSizes[i];
                Display d = i < aOld.Length && aOld[i].systemWidth == w && aOld[i].systemHeight == h ? aOld[i] : new Display();
                if (d.systemWidth != w || d.systemHeight != h)
                {
                    d.systemWidth = d.renderingWidth = w;
                    d.systemHeight = d.renderingHeight = h;
                }
                aNew[i] = d;
            }
            aNew[0].active = true;
            bool aWasSet = sDisplays != null;
            sDisplays = aNew;
            if (aWasSet) EventDisplaysChanged?.Invoke();
        }
    }
}
