using UnityEngine;

namespace SeerSpectacles.Dev
{
    /// <summary>
    /// A test component that follows the beacon convention: SeerActive, SeerRadius,
    /// SeerCategory, SeerTitle and SeerColour.
    /// </summary>
    public class ConventionProbe : MonoBehaviour
    {
        /// <summary>
        /// Reads the enabled flag live, so disabling the component makes SeerActive false.
        /// </summary>
        public bool SeerActive { get { return enabled; } }
        public float SeerRadius = 6f;
        public string SeerCategory = "TestBeacon";
        public string SeerTitle = "Test beacon";
        public string SeerColour = "FF8800";
    }
}
