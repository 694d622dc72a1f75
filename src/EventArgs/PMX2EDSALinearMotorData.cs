/*
 * Holds one axis's state as read in each polling cycle: position and speed parsed as integers, the
 * three switch flags, and the enable, motion and brake status.
 */
namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    public class PMX2EDSALinearMotorData
    {
        public ArcusAxes Axis { get; set; }

        public int CurrentPosition { get; set; }

        public int CurrentSpeed { get; set; }

        public bool BackwardSwitchHit { get; set; }

        public bool HomeSwitchHit { get; set; }

        public bool ForwardSwitchHit { get; set; }

        public bool Enabled { get; set; }

        public bool IsMoving { get; set; }

        public bool BrakeEngaged { get; set; }
    }
}
