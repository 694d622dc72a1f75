namespace LORVARA.LordaRia.Motion
{
    public interface IMotorWithBrake
    {
        /// <summary>
        /// Indicates whether the Brake is engaged or not. Brake must be disengaged for the Motor to move.
        /// </summary>
        bool BrakeEngaged { get; }

        /// <summary>
        /// Engages the Brake
        /// </summary>
        void EngageBrake();

        /// <summary>
        /// Disengages the Brake.
        /// </summary>
        void DisegageBrake();
    }
}
