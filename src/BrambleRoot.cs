using UnityEngine;

namespace CyriBex.Equipment
{
    /// Holds movement speed at zero while the effect lasts.
    public class BrambleRoot : SE_Stats
    {
        /// <summary>
        /// Speed is forced to zero whatever the incoming speed.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed = 0f;
        }
    }
}
